/*
 * Derives tenant connection details from a user-supplied URL. It splits off any app path, checks
 * that the host ends with the platform domain, and picks dev, qa or prod from markers in the host.
 * It then assigns that environment's Firebase API key unless an override is given. TenantId is
 * left null here.
 */
using Quanelin.Core.Utils;
using System;

namespace Quanelin.Core.Models
{
    public sealed class TenantInfo
    {
        public string TenantId { get; set; }
        public string Environment { get; set; }
        public string BaseUrl { get; set; }
        public string AppPath { get; set; }
        public string FirebaseApiKey { get; set; }

        /// <summary>
        /// <paramref name="url"/> may include a path after the host (e.g. /p4d), which is returned as <see cref="AppPath"/>.
        /// </summary>
        public static TenantInfo FromUrl(string url, string firebaseApiKeyOverride = null)
        {
            if (string.IsNullOrWhiteSpace(url))
                throw new ArgumentException("URL cannot be empty", nameof(url));

            // The Uri below is built from BaseUrl alone, so BaseUrl must be absolute or the Uri
            // constructor throws.
            var split = QuanelinUrlUtil.SplitBaseUrlAndAppPath(url);
            var baseUrl = split.BaseUrl;
            var appPath = split.AppPath;
            var host = new Uri(baseUrl).Host.ToLowerInvariant();
            if (!host.EndsWith(".platform.example", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException(
                    "Not a Quanelin URL: " + host + ". Expected https://[tenant].app[-env].platform.example");

            string env;
            string firebaseApiKey;
            // These are substring checks on the lowercased host, so a host under the domain that
            // carries none of the three markers is rejected.
            if (host.Contains("app-dev"))
            {
                env = "dev";
                firebaseApiKey = "YOUR_FIREBASE_API_KEY_DEV";
            }
            else if (host.Contains("app-qa"))
            {
                env = "qa";
                firebaseApiKey = "YOUR_FIREBASE_API_KEY_QA";
            }
            else if (host.Contains(".app.platform.example"))
            {
                env = "prod";
                firebaseApiKey = "YOUR_FIREBASE_API_KEY_PROD";
            }
            else
                throw new ArgumentException("Unknown Quanelin environment: " + host);

            // A non-blank override replaces the per-environment key and has its surrounding
            // whitespace trimmed.
            if (!string.IsNullOrWhiteSpace(firebaseApiKeyOverride))
                firebaseApiKey = firebaseApiKeyOverride.Trim();

            return new TenantInfo
            {
                TenantId = null,
                Environment = env,
                BaseUrl = baseUrl,
                AppPath = appPath,
                FirebaseApiKey = firebaseApiKey
            };
        }
    }
}
