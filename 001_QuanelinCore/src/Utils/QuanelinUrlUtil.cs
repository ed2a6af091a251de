using System;

namespace Quanelin.Core.Utils
{
    /// <summary>
    /// Splits a tenant URL such as https://tenant.app-dev.platform.example/p4d into its base
    /// (scheme, host and port) and the app path after it.
    /// </summary>
    public static class QuanelinUrlUtil
    {
        public static (string BaseUrl, string AppPath) SplitBaseUrlAndAppPath(string url)
        {
            var uri = new Uri(url.Trim());
            var appPath = uri.AbsolutePath.TrimEnd('/');
            return (uri.GetLeftPart(UriPartial.Authority), appPath);
        }
    }
}
