/*
 * Holds the process-wide HTTP factory and registry reader, which callers read from the static
 * fields on each use. The fields can be replaced, and ResetToDefaults, also run by the static
 * constructor, reinstalls the real implementations.
 */
using SSOnChecker.Http;

namespace SSOnChecker
{
    public static class Dependencies
    {
        public static IHttpRequestFactory Http;
        public static IRegistryReader Registry;

        static Dependencies()
        {
            ResetToDefaults();
        }

        public static void ResetToDefaults()
        {
            Registry = new RegistryReader();
            Http = new HttpRequestFactory();
        }
    }

    public class HttpRequestFactory : IHttpRequestFactory
    {
        public IHttpRequest BuildRequest()
        {
            return new HttpRequest();
        }
    }
}
