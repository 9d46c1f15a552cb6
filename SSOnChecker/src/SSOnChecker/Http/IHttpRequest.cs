/*
 * Abstraction of an HTTP request whose URL, method, body and headers are set before GetResponse
 * sends it.
 */
using System;
using System.Security;

namespace SSOnChecker.Http
{
    public interface IHttpRequest
    {
        Uri Url { get; set; }
        string Method { get; set; }
        string Body { get; set; }
        string Accept { get; set; }
        string ContentType { get; set; }

        HttpResponse GetResponse();
    }
}
