using System;
using System.Collections.Generic;
using Microsoft.Win32;
using SSOnChecker.Http;

namespace SSOnChecker.Http
{
    public interface IHttpRequest
    {
        HttpResponse GetResponse();
        Uri Url { set; get; }
        string Method { set; get;}
        string Body { set; get;}
        string Accept { set; get;}
        string ContentType { set; get;}
    }
}

namespace SSOnChecker
{
    public interface IHttpRequestFactory
    {
        IHttpRequest BuildRequest();
    }
    public interface IRegistryReader
    {
        bool ReadPolicy(string key, string valueName, bool defaultValue);
        string GetValueOrEmptyString(string key, string valueName);
        T GetValueOrDefault<T>(string key, string valueName, T defaultValue);
        List<RegistryPair> ReadSubkeys(RegistryKey hive, string key);
        Dictionary<string, string> ReadAllValues(RegistryKey hive, string key);
    }

    public interface IStore
    {
        bool IsPassthroughEnabledOnServer();
        bool IsPassthroughAllowed(); // Not conclusive, report to user where they might be able to look/understand
        string Name { get; set; }
        Uri Url { get; }
        List<string> GetAvailableAuthMethods();
    }
}
