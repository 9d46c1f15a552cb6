// Stand-in for a store server: answers on 127.0.0.1 (and localhost) as a PNA store and a StoreFront store would.
//   StoreServer.exe PORT STORE=METHOD[,METHOD...] ...
// For each store: GET /STORE/config.xml is the PNA configuration listing its logon methods;
// GET /STORE/resources answers 200 with a resources document when "anonymous" is a method, else 401 with an
// ObrotroAuth challenge whose location is POST /STORE/token, which answers 300 with the methods as request token choices.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;

namespace StoreServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string root = "http://127.0.0.1:" + int.Parse(args[0]) + "/";
            var stores = new Dictionary<string, string[]>();
            foreach (string store in args.Skip(1))
            {
                string[] nameAndMethods = store.Split('=');
                stores[nameAndMethods[0]] = nameAndMethods[1].Split(',');
            }

            var listener = new HttpListener();
            listener.Prefixes.Add(root);
            listener.Prefixes.Add(root.Replace("127.0.0.1", "localhost")); // Mono puts localhost, not 127.0.0.1, in the intranet zone
            listener.Start();
            Console.WriteLine("Store server listening on " + root);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Answer(context, stores);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                }
                context.Response.Close();
            }
        }

        private static void Answer(HttpListenerContext context, Dictionary<string, string[]> stores)
        {
            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;
            string[] path = request.Url.AbsolutePath.Trim('/').Split('/');
            string[] methods;
            if (path.Length != 2 || !stores.TryGetValue(path[0], out methods))
            {
                response.StatusCode = 404;
                return;
            }

            string storeUrl = "http://" + request.Url.Authority + "/" + path[0] + "/";
            if (request.HttpMethod == "GET" && path[1] == "config.xml")
            {
                // Only the logon methods are listed here, whereas a real PNA configuration
                // document also carries the store's other settings.
                Write(response, 200, "text/xml", "<?xml version=\"1.0\"?><PNAgent_Configuration><Logon>" +
                    string.Concat(methods.Select(m => "<LogonMethod>" + SecurityElement.Escape(m) + "</LogonMethod>")) +
                    "</Logon></PNAgent_Configuration>");
            }
            else if (request.HttpMethod == "GET" && path[1] == "resources")
            {
                if (methods.Contains("anonymous"))
                {
                    // This always answers with an empty resources list for an anonymous store,
                    // whereas a real store lists the resources it publishes.
                    Write(response, 200, "application/xml", "<resources xmlns=\"http://obrotro.com/delivery-services/2-0/resources\"></resources>");
                    return;
                }
                response.AddHeader("WWW-Authenticate", string.Format(
                    "ObrotroAuth realm=\"{0}\", reqtokentemplate=\"http://obrotro.com/delivery-services/1-0/auth/requesttoken\", locations=\"{1}token\", serviceroot-hint=\"{1}\"",
                    path[0], storeUrl));
                Write(response, 401, "text/plain", "Unauthorized");
            }
            else if (request.HttpMethod == "POST" && path[1] == "token")
            {
                string body = new StreamReader(request.InputStream).ReadToEnd();
                if (!body.Contains("requesttoken"))
                {
                    Write(response, 400, "text/plain", "requesttoken expected");
                    return;
                }
                // Any body that contains "requesttoken" gets the same list of choices, and nothing
                // here ever issues a token, whereas a real store goes on to issue one after logon.
                Write(response, 300, "application/vnd.obrotro.requesttokenchoices+xml",
                    "<?xml version=\"1.0\"?><requesttokenchoices xmlns=\"http://obrotro.com/delivery-services/1-0/auth/requesttokenchoices\"><choices>" +
                    string.Concat(methods.Select(m => "<choice><protocol>" + SecurityElement.Escape(m) + "</protocol><location>" + storeUrl + "token</location></choice>")) +
                    "</choices></requesttokenchoices>");
            }
            else
            {
                response.StatusCode = 404;
            }
        }

        private static void Write(HttpListenerResponse response, int status, string contentType, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
