/*
 * HTTP handlers for the account server. Calls to the public site go through the system proxy;
 * a loopback address (a test-mode site) is always reached directly. Describe says which applies
 * to a URL, for the sign-in logs.
 */
using System;
using System.Net;
using System.Net.Http;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public static class ProxyConfig
{
    public static HttpClientHandler CreateCloudHandler() => new HttpClientHandler
    {
        UseProxy = true,
        Proxy = HttpClient.DefaultProxy,
        DefaultProxyCredentials = CredentialCache.DefaultCredentials,
    };

    public static HttpClientHandler CreateLoopbackHandler() => new HttpClientHandler { UseProxy = false };

    /// <summary>"direct" or the proxy address that a request to url would go through.</summary>
    public static string Describe(string url)
    {
        try
        {
            var uri = new Uri(url);
            if (uri.IsLoopback) return "direct(loopback)";
            var proxy = HttpClient.DefaultProxy;
            if (proxy == null || proxy.IsBypassed(uri)) return "direct";
            var via = proxy.GetProxy(uri);
            return via == null || via == uri ? "direct" : via.ToString();
        }
        catch (Exception ex)
        {
            return "unknown(" + ex.GetType().Name + ")";
        }
    }
}
