/*
 * Wraps a single WebClient for HTTP calls and defines UploadFile, the payload for each document in
 * a multipart post. Headers added through AddHeader live on that WebClient and are reused by every
 * call. UploadString and UploadFiles build their own HttpWebRequest but copy that header
 * collection onto it. Each call first resets StatusCode to null, and only UploadString records a
 * status afterwards. DownloadString raises a body that carries both error markers as an
 * InvalidPluginExecutionException.
 */
namespace DocuSign.DSREST
{
    using System;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.IO;
    using Microsoft.Xrm.Sdk;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Globalization;

    public class UploadFile
    {
        public UploadFile()
        {
            // UploadFiles writes no Content-Type line for file parts, so this default is not sent
            // by that method.
            ContentType = "application/octet-stream";
        }
        public string ID { get; set; }
        public string Name { get; set; }
        public string ContentType { get; set; }
        public Byte[] ByteData { get; set; }
    }

    public class WebClientWrapper
    {
        private WebClient WC { get; set; }
        /// <summary>
        /// Null after any call except a completed UploadString, where it holds the numeric HTTP
        /// status; one wrapper shared across concurrent calls would see values overwrite each
        /// other.
        /// </summary>
        public int? StatusCode { get; set; }

        public WebClientWrapper()
        {
            this.WC = new WebClient();
        }

        public string GetHeaders()
        {
            // Joins every header as name:value with no separator between entries, e.g. headers A=1
            // and B=2 give "A:1B:2".
            return WC.Headers.AllKeys.Aggregate("", (current, key) => current + (key + ":" + WC.Headers[key]));
        }

        public void ClearHeaders()
        {
            WC.Headers.Clear();
        }

        public virtual string HttpDelete(string url, string jsonData)
        {
            this.StatusCode = null;
            return WC.UploadString(url, "DELETE", jsonData);
        }

        public virtual string UploadString(string url, string data)
        {
            this.StatusCode = null;

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // Shares the WebClient's header collection, so headers added through AddHeader apply
            // here even though WebClient does not send this request.
            request.Headers = this.WC.Headers;
            request.Method = "POST";

            // Disposing the writer flushes and closes the request stream, which must happen before
            // GetResponse so the body is complete.
            using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
            {
                writer.Write(data);
            }

            // GetResponse throws WebException for error statuses, and StatusCode then stays null.
            HttpWebResponse resp = (HttpWebResponse)request.GetResponse();
            string result = "";

            using (StreamReader reader = new StreamReader(resp.GetResponseStream()))
            {
                result = reader.ReadToEnd();
            }

            this.StatusCode = (int)resp.StatusCode;

            return result;
        }

        public virtual string Put(string url, string data)
        {
            this.StatusCode = null;
            return WC.UploadString(url, "PUT", data);
        }

        public virtual string Post(string url, string data)
        {
            this.StatusCode = null;
            return WC.UploadString(url, "POST", data);
        }

        public virtual string DownloadString(string url)
        {
            this.StatusCode = null;
            string result = WC.DownloadString(url);

            // A body containing both "errorDetails" and "errorCode" is raised as a plugin
            // exception carrying the raw text; a body with only one of them is returned normally.
            if ((result.Contains("errorDetails") && result.Contains("errorCode")))
            {
                throw new InvalidPluginExecutionException(result);
            }

            return result;
        }

        public virtual void AddHeader(string name, string value)
        {
            WC.Headers.Add(name, value);
        }

        public virtual byte[] DownloadData(string url)
        {
            this.StatusCode = null;
            return WC.DownloadData(url);
        }

        public virtual byte[] UploadData(string url, byte[] data)
        {
            this.StatusCode = null;
            return WC.UploadData(url, data);
        }

        public byte[] UploadFiles(string address, IEnumerable<UploadFile> files, NameValueCollection values)
        {
            this.StatusCode = null;

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(address);
            
            request.Headers = WC.Headers;

            request.Method = "POST";
            // The boundary is built from the current tick count in hex, so it changes per call; it
            // must not occur inside any part's content.
            string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x", NumberFormatInfo.InvariantInfo);
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.Accept = "application/json"; 

            // The header declares the bare boundary, while body delimiter lines prefix it with two
            // hyphens, and the closing delimiter adds two more at the end.
            boundary = "--" + boundary;

            using (var requestStream = request.GetRequestStream())
            {
                byte[] buffer;

                // Each form value becomes a JSON part: delimiter, Content-Type, a
                // Content-Disposition naming the key, a blank line, then the UTF-8 value and two
                // line breaks.
                foreach (string key in values.Keys)
                {
                    buffer = Encoding.ASCII.GetBytes(boundary + Environment.NewLine);
                    requestStream.Write(buffer, 0, buffer.Length);
                    buffer = Encoding.ASCII.GetBytes(string.Format("Content-Type: {0}{1}", "application/json", Environment.NewLine));
                    requestStream.Write(buffer, 0, buffer.Length);                                                              
                    buffer = Encoding.ASCII.GetBytes(string.Format("Content-Disposition: form-data; name=\"{0}\" {1}{1}", key, Environment.NewLine));
                    requestStream.Write(buffer, 0, buffer.Length);
                    buffer = Encoding.UTF8.GetBytes(values[key] + Environment.NewLine + Environment.NewLine);
                    requestStream.Write(buffer, 0, buffer.Length);
                }

                // Each file part puts its name and ID in Content-Disposition, followed by the raw
                // bytes and a line break; ByteData must be non-null.
                foreach (UploadFile file in files)
                {
                    buffer = Encoding.ASCII.GetBytes(boundary + Environment.NewLine);
                    requestStream.Write(buffer, 0, buffer.Length);
                    buffer = Encoding.UTF8.GetBytes(string.Format("Content-Disposition: file; filename=\"{0}\"; documentId={1}{2}{2}", file.Name, file.ID, Environment.NewLine));
                    requestStream.Write(buffer, 0, buffer.Length);
                    requestStream.Write(file.ByteData, 0, file.ByteData.Length);
                    buffer = Encoding.ASCII.GetBytes(Environment.NewLine);
                    requestStream.Write(buffer, 0, buffer.Length);
                }

                var boundaryBuffer = Encoding.ASCII.GetBytes(boundary + "--");
                requestStream.Write(boundaryBuffer, 0, boundaryBuffer.Length);
            }

            // Returns the raw response body as bytes, disposing the response, its stream and the
            // buffer.
            using (var response = request.GetResponse())
            using (var stream = response.GetResponseStream())
            using (var memoryStream = new MemoryStream())
            {
                stream.CopyTo(memoryStream);
                return memoryStream.ToArray();
            }
        }
    }
}
