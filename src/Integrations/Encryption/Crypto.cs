using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace DocuSign.Integrations.Encryption
{
    /// <summary>
    /// Wraps a SymmetricAlgorithm. Init must succeed before Encrypt or Decrypt. Encrypt returns
    /// base64 ciphertext, and Decrypt takes that base64 back to the UTF-8 text.
    /// </summary>
    public class Crypto
    {
        /// <summary>
        /// Constructor
        /// takes in Symmetric key algo to use
        /// </summary>
        /// <param name="algorithm"></param>
        public Crypto(SymmetricAlgorithm algorithm)
        {
            if (algorithm == null)
                throw new ArgumentNullException("algorithm");

            this.Algorithm = algorithm;
            this.Initialized = false;

            // just make sure that both keys are zero
            byte[] emptyKey = new byte[Algorithm.Key.Length];
            byte[] emptyIv = new byte[Algorithm.IV.Length];

            for (int i = 0; i < Algorithm.Key.Length; i++)
            {
                emptyKey[i] = 0;
            }

            for (int i = 0; i < Algorithm.IV.Length; i++)
            {
                emptyIv[i] = 0;
            }

            // The key and IV are replaced with new arrays of the algorithm's current sizes, but
            // Initialized stays false, so Encrypt and Decrypt throw until Init succeeds.
            Algorithm.Key = emptyKey;
            Algorithm.IV = emptyIv;
        }

        /// <summary>
        /// Symmetric algo being used
        /// </summary>
        private SymmetricAlgorithm Algorithm
        { get; set; }

        /// <summary>
        /// Is the symmetric algo initialized and ready for use
        /// </summary>
        private bool Initialized
        { get; set; }

        /// <summary>
        /// Initializes the symmetric algo with key from base64Key passed in
        /// </summary>
        /// <param name="key">base64 encoded key</param>
        public void Init(String key)
        {
            if (string.IsNullOrEmpty(key))
                throw new ArgumentException("key is null or empty");

            try
            {
                //try reading the key
                CryptoKey _key = new CryptoKey(this.Algorithm);
                // ReadBase64Key returns false instead of throwing on bad input. Initialized then
                // stays false and the check below throws.
                if (_key.ReadBase64Key(key))
                {
                    //if keys read then initialize
                    Algorithm.Key = _key.Key;
                    // Assigning a key or IV of a size the algorithm does not accept throws from
                    // the setter, before Initialized is set.
                    Algorithm.IV = _key.IV;
                    Initialized = true;
                }
            }
            catch (Exception)
            {
                throw;
            }

            // This also rejects a key blob whose key or IV section decoded with length zero.
            if (!Initialized || Algorithm.IV.Length == 0 || Algorithm.Key.Length == 0)
                throw new IndexOutOfRangeException("Cryptography not initialized");
        }

        /// <summary>
        /// Encrypts the data
        /// </summary>
        /// <param name="data">string to encrypt</param>
        /// <returns>Encrypted string</returns>
        public String Encrypt(String data)
        {
            // Empty input throws here, while Decrypt returns empty input unchanged.
            if (string.IsNullOrEmpty(data))
                throw new System.ArgumentException("data is null or empty");
            if (!Initialized)
                throw new IndexOutOfRangeException("Crypto has not been initialized");

            String returnString = String.Empty;

            //get the UTF-8 bytes, which Decrypt reads back - the same as ascii bytes for ascii text
            byte[] bytes = new UTF8Encoding().GetBytes(data);

            /*Encryption routines */

            using (ICryptoTransform cryptoTransform = Algorithm.CreateEncryptor())
            //get the encryptor transform
            {
                using (MemoryStream encryptStream = new MemoryStream(bytes))
                //create a memory stream using the bytes
                {
                    // In Read mode the stream pulls plaintext through the encryptor. The final
                    // padded block only arrives on the last Read, so the loop runs until Read
                    // returns 0.
                    using (CryptoStream stream = new CryptoStream(encryptStream, cryptoTransform, CryptoStreamMode.Read))
                    //create crypto stream using the stream and the transform
                    {
                        using (MemoryStream resultStream = new MemoryStream())
                        //create new memory stream to hold the bytes read from the crypto stream
                        {
                            int byteCount = 0;
                            byte[] bytesOut = new byte[1024];
                            do
                            {
                                //read bytes
                                byteCount = stream.Read(bytesOut, 0, 1024);
                                if (byteCount != 0)
                                    //and write if not zero
                                    resultStream.Write(bytesOut, 0, byteCount);
                            }
                            while (byteCount > 0);

                            // GetBuffer can be longer than the written data, so only Length bytes
                            // are encoded.
                            if (resultStream.Length > 0)
                            {
                                try
                                {
                                    //convert to string the bytes we have read and return the same
                                    returnString = System.Convert.ToBase64String(resultStream.GetBuffer(), 0, (int)resultStream.Length);
                                }
                                catch (Exception)
                                {
                                    throw;
                                }
                            }
                        }
                    }
                }
            }

            return returnString;
        }

        /// <summary>
        /// Decrypts the base64 data passed in
        /// </summary>
        /// <param name="data">Base64 string data to be decrypt</param>
        /// <returns>decrypted data</returns>
        public String Decrypt(String data)
        {
            // Null or empty input is returned as is.
            if (string.IsNullOrEmpty(data))
                return data;
            if (!Initialized)
                throw new IndexOutOfRangeException("Crypto has not been initialized");

            try
            {
                String returnString = String.Empty;

                //get the decrypt transform
                ICryptoTransform transform = Algorithm.CreateDecryptor();

                using (MemoryStream resultStream = new MemoryStream())
                //create a memory stream to hold the decrypted data
                {
                    using (CryptoStream stream = new CryptoStream(resultStream, transform, CryptoStreamMode.Write))
                    //create crypto stream with the transform and use the memory stream for writing
                    {
                        Byte[] bytes = new byte[data.Length];
                        try
                        {
                            // Input that is not valid base64 is treated as never encrypted and
                            // returned unchanged.
                            bytes = Convert.FromBase64CharArray(data.ToCharArray(), 0, data.Length);
                        }
                        catch
                        {
                            //we hit an error converting from base64 - which means that it was
                            // never encrypted in the first place -but did we encode it originally
                            return data;
                        }

                        try
                        {
                            //write the read bytes
                            stream.Write(bytes, 0, bytes.Length);
                            // FlushFinalBlock must run before resultStream is read, or the last
                            // block and its padding removal are missing.
                            stream.FlushFinalBlock();

                            UTF8Encoding encoding = new UTF8Encoding();
                            // ToArray copies only the written bytes.
                            returnString = encoding.GetString(resultStream.ToArray());

                            return returnString;
                        }
                        catch
                        {
                            // A wrong key or bad padding also returns the input unchanged, so the
                            // result equals the input both for plaintext and for a failed
                            // decryption.
                            return data;
                        }
                    }
                }
            }
            catch
            {
                return data;
            }
        }
    }
}
