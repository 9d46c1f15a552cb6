/*
 * Sends one HTTP request built from its public fields and returns the status code, headers and
 * body text as an HttpResponse. GetResponse first widens the process-wide TLS protocol set, then
 * sends with redirects off and writes the body for non-GET methods. Error statuses that come with
 * a response are returned like successes, so callers branch on HttpCode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace SSOnChecker.Http
{
    public class HttpRequest : IHttpRequest
    {
        public Uri Url;
        public string Method;
        public string Body;
        public string Accept;
        public string ContentType;

        /// <summary>
        /// Method starts as GET, so a caller that sets Body must also change Method, or GetResponse
        /// throws CheckerException.
        /// </summary>
        public HttpRequest()
        {
            Method = "GET";
            Body = null;
        }

        Uri IHttpRequest.Url
        {
            get { return Url; }
            set { Url = value; }
        }

        string IHttpRequest.Method
        {
            get { return Method; }
            set { Method = value; }
        }

        string IHttpRequest.Body
        {
            get { return Body; }
            set { Body = value; }
        }

        string IHttpRequest.Accept
        {
            get { return Accept; }
            set { Accept = value; }
        }

        string IHttpRequest.ContentType
        {
            get { return ContentType; }
            set { ContentType = value; }
        }

        public HttpResponse GetResponse()
        {
            // Changes ServicePointManager for the whole process, so every later request sees the
            // same protocol set.
            ConfigureSecurityPolicies();

            var request = (HttpWebRequest)WebRequest.Create(Url);
            request.Method = Method;
            request.AllowAutoRedirect = false; // a 300 answer carries the token choices; Mono would fail it as an ambiguous redirect
            request.Accept = Accept;
            request.UserAgent = string.Format("ObrotroReceiver Windows/{0} SSOnChecker", Environment.OSVersion.Version);
            request.ContentType = ContentType;

            if (!string.IsNullOrEmpty(Body))
            {
                if (request.Method == "GET")
                {
                    throw new CheckerException("Body specified on GET request");
                }
                using (var write = request.GetRequestStream())
                {
                    using (var s = new StreamWriter(write))
                    {
                        // StreamWriter writes the body as UTF-8.
                        s.Write(Body);
                    }
                }
            }

            HttpWebResponse r;
            try
            {
                r = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response != null) // with no response at all, the network error itself goes to the caller
            {
                r = (HttpWebResponse)e.Response; // Error responses such as 401 still carry headers and body
            }

            using (var read = r.GetResponseStream())
            {
                // A null response stream is read as empty, giving a body of "".
                using (var sr = new StreamReader(read ?? new MemoryStream()))
                {
                    var headers = new Dictionary<string, string>();
                    foreach (var headerKey in r.Headers.AllKeys)
                    {
                        // The WebHeaderCollection indexer joins repeated headers with commas, so
                        // each name appears once in the dictionary.
                        headers.Add(headerKey, r.Headers[headerKey]);
                    }
                    HttpResponse requestResponse = new HttpResponse(headers, sr.ReadToEnd(), r.StatusCode);
                    // Closing the response releases the connection once its headers and body have
                    // been copied out.
                    r.Close();
                    return requestResponse;
                }
            }
        }

        private static void ConfigureSecurityPolicies()
        {
            // We cannot determine server support for Tls1.1 and Tls1.2 without this
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls;
            // ORs in every value the enum defines, so the runtime may use any protocol it knows,
            // not just the two set above.
            foreach (SecurityProtocolType protocol in Enum.GetValues(typeof(SecurityProtocolType)))
            {
                ServicePointManager.SecurityProtocol |= protocol;
            }
        }
    }
}
