/*
 * Carries one HTTP reply as a header map, body text and status code. HttpRequest.GetResponse fills
 * it, and the parameterless constructor leaves every field unset.
 */
using System.Collections.Generic;
using System.Net;

namespace SSOnChecker.Http
{
    // Plain old data structure
    public class HttpResponse
    {
        public Dictionary<string, string> Headers;
        public string Body;
        public HttpStatusCode HttpCode;

        public HttpResponse() { }

        public HttpResponse(Dictionary<string, string> headers, string body, HttpStatusCode statusCode)
        {
            this.Headers = headers;
            this.Body = body;
            this.HttpCode = statusCode;
        }
    }
}
