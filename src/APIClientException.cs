/*
 * Exception for a failed HTTP call, carrying its status code and the error message.
 */
using System;
using System.Net;

namespace APIClientLibrary
{
    public class APIClientException : Exception
    {
        public HttpStatusCode StatusCode { get; private set; }

        public APIClientException(HttpStatusCode statusCode, string content)
            : base(content)
        {
            StatusCode = statusCode;
        }
    }
}
