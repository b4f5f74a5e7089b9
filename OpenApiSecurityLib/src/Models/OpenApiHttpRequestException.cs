/*
 * HttpRequestException that also carries the HTTP status code, which is fixed at construction.
 */
using System.Net;
using System.Net.Http;

namespace OpenApiSecurityLib.Models
{
    public class OpenApiHttpRequestException : HttpRequestException
    {
        public HttpStatusCode StatusCode { get; private set; }

        public OpenApiHttpRequestException(string message, HttpStatusCode statusCode) : base(message)
        {
            StatusCode = statusCode;
        }
    }
}
