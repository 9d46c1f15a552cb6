/*
 * Creates fresh IHttpRequest instances so callers never build them directly.
 */
using SSOnChecker.Http;

namespace SSOnChecker
{
    public interface IHttpRequestFactory
    {
        IHttpRequest BuildRequest();
    }
}
