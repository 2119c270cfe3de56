using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace DocuSign.Integrations.Encryption
{
    /// <summary>
    /// Builds and parses the key blob: five sections in order (filler, key, filler, IV, filler).
    /// Each section has a 4-byte little-endian Int32 length prefix written by BinaryWriter. The
    /// whole blob is base64.
    /// </summary>
    public class CryptoKey
    {
        public CryptoKey (SymmetricAlgorithm algorithm)
        {
            if (null == algorithm)
                //if not symmetric algo passed then throw exception
                throw new ArgumentNullException("algorithm is null");

            this.Algorithm = algorithm;
        }

        /// <summary>
        /// The symmetric algo to use
        /// </summary>
        private SymmetricAlgorithm Algorithm
        { get; set; }

        /// <summary>
        /// The Key used for encryption
        /// </summary>
        public Byte[] Key
        { get; private set; }
        
        /// <summary>
        /// The IV (initialization vector used for encryption
        /// </summary>
        public Byte[] IV
        { get; private set; }

        /// <summary>
        /// Generates a new key - uses the algorithim passed in to generate IV, Key and base64 string of the key
        /// </summary>
        /// <returns></returns>
        public String GenerateNewKey()
        {
            //generate the key and the IV
            Algorithm.GenerateIV();
            // This generates into the shared algorithm instance, so that instance's Key and IV
            // change as well.
            Algorithm.GenerateKey();

            //assign the Key and IV that we generated
            this.Key = Algorithm.Key;
            this.IV = Algorithm.IV;

            //generate some confusion - string random bytes that will be stuffed in between the 
            //key in the stream
            Byte[] c1 = GenerateConfusion();
            // Each filler is 128 to 255 bytes long, because the upper bound of Next is exclusive.
            Byte[] c2 = GenerateConfusion();
            Byte[] c3 = GenerateConfusion();

            String string64Key = String.Empty;

            try
            {
                using (MemoryStream keyStream = new MemoryStream())
                //create memory stream to hold key - for stuffing into base64 string
                {
                    using (BinaryWriter keyWriter = new BinaryWriter(keyStream))
                    //create a binary write using the memoryw stream
                    {
                        //write confusion
                        keyWriter.Write(c1.Length);
                        keyWriter.Write(c1);

                        //write key
                        keyWriter.Write(this.Key.Length);
                        keyWriter.Write(this.Key);

                        //write confusion
                        keyWriter.Write(c2.Length);
                        keyWriter.Write(c2);

                        //write IV
                        keyWriter.Write(this.IV.Length);
                        keyWriter.Write(this.IV);

                        //write confusion
                        keyWriter.Write(c3.Length);
                        keyWriter.Write(c3);

                        keyWriter.Flush();

                        //stuff it into a string
                        Byte[] bytesConversion = keyStream.GetBuffer();
                        // GetBuffer can include unused capacity past the written data. ReadKey
                        // stops after the fifth section, so any trailing bytes are ignored.
                        string64Key = System.Convert.ToBase64String(bytesConversion);
                    }
                }
            }
            catch
            { }

            // This is an empty string if writing failed.
            return string64Key;
        }
        
        /// <summary>
        /// Reads a base64 encrypted string to generate the key and iv
        /// </summary>
        /// <param name="base64Key">the base 64 key string</param>
        /// <returns>true/false on success/failure</returns>
        public bool ReadBase64Key(String base64Key)
        {
            bool success = false;

            if (!string.IsNullOrEmpty(base64Key))
            {
                try
                {
                    // A string that is not valid base64 throws a FormatException here, which is
                    // caught below so the method returns false.
                    Byte[] bytes = Base64Decode(base64Key);
                    if (null != bytes)
                    {
                        using (MemoryStream keyStream = new MemoryStream(bytes))
                        {
                            success = ReadKey(keyStream);
                        }
                    }
                }
                catch
                { }
            }

            return success;
        }

        /// <summary>
        /// Reads the stream passed in - extracts the key and iv from the stream
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        private bool ReadKey(Stream stream)
        {
            bool success = false;

            try
            {
                // The read order must match the write order in GenerateNewKey. ReadBytes returns a
                // shorter array at end of stream instead of throwing. Only ReadInt32 throws
                // EndOfStreamException, which makes this method return false.
                using (BinaryReader keyReader = new BinaryReader(stream))
                {
                    //read a numeric
                    int count = keyReader.ReadInt32();

                    //read the confusion
                    keyReader.ReadBytes(count);

                    //read a numeric
                    count = keyReader.ReadInt32();

                    //read that many bytes into the Key
                    this.Key = keyReader.ReadBytes(count);

                    //read a numeric
                    count = keyReader.ReadInt32();

                    //read the confusion
                    keyReader.ReadBytes(count);

                    //read another numeric
                    count = keyReader.ReadInt32();

                    //read that many bytes into the IV
                    this.IV = keyReader.ReadBytes(count);

                    success = true;
                }
            }
            catch
            { }

            return success;
        }

        /// <summary>
        /// Generates confusion - in the form of random bytes
        /// </summary>
        /// <returns>an array bytes the confusion</returns>
        private byte[] GenerateConfusion()
        {
            Random r = new Random();
            // Gives a length from 128 to 255, for example 200 filler bytes plus their 4-byte
            // prefix.
            int count = r.Next(128, 256);

            Byte[] confusion = new Byte[count];

            for (int i = 0; i < count; i++)
            {
                confusion[i] = (Byte)r.Next(256);
            }

            return confusion;
        }

        /// <summary>
        /// Converts base64 into bytes.
        /// </summary>
        /// <param name="encodedStr">the encoded string base64</param>
        /// <returns>the decoded bytes or null on error</returns>
        private Byte[] Base64Decode(String encodedStr)
        {
            // The caller checks for null.
            if (string.IsNullOrEmpty(encodedStr))
                return null;

            //Convert the string back to a byte[]
            Byte[] bytes = Convert.FromBase64String(encodedStr);

            return bytes;
        }
        
    }
}
