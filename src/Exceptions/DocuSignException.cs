/*
 * Carries an error code and the ResponseError it came from, and substitutes fixed fallback text
 * whenever the message or the code is null.
 */
using DocuSign.DSREST;
using System;

namespace DocuSign.Exceptions
{
    public class DocuSignException : Exception
    {
        public string ErrorCode { get; private set; }
        public ResponseError OriginalError { get; private set; }
        public DocuSignException(string msg, string errorCode, ResponseError originalError) : base(msg ?? "Unknown DocuSign Error")
        {
            ErrorCode = errorCode ?? "UKNOWN ERROR";
            OriginalError = originalError;
        }
    }
}
