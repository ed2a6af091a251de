/*
 * Runs an interactive Microsoft sign-in. It builds the platform's SSO address with a redirect back
 * to a local callback and opens it in the default browser. It then waits for one request on that
 * callback and reads the session from its query string. The listener is started before the browser
 * opens, so an immediate redirect cannot arrive before anything is listening. The browser gets a
 * short success or failure page before any exception is thrown, and the using block closes the
 * listener on every path out.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Quanelin.Core.Config;
using Quanelin.Core.Models;

namespace Quanelin.Core.Services
{
    /// <summary>
    /// Microsoft SSO through the platform: the browser signs in at {base}/sso/microsoft, and the
    /// platform redirects it to a loopback listener on the configured callback URI, which receives
    /// the session.
    /// </summary>
    public sealed class QuanelinSsoAuthService
    {
        private static readonly TimeSpan CallbackTimeout = TimeSpan.FromMinutes(5);
        private readonly IAppConfig _config;

        public QuanelinSsoAuthService(IAppConfig config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        public async Task<AuthDto> AuthenticateWithMicrosoftAsync(string user)
        {
            TenantInfo tenant = TenantInfo.FromUrl(_config.QuanelinUrl, (_config as AppConfig)?.FirebaseApiKey);
            string callbackUri = (_config as AppConfig)?.SsoCallbackUri;
            // A blank configured value, or a config that is not AppConfig, falls back to the
            // default callback address.
            if (string.IsNullOrWhiteSpace(callbackUri))
                callbackUri = AppConfig.CreateDefault().SsoCallbackUri;
            callbackUri = callbackUri.Trim();

            string signInUrl = tenant.BaseUrl + tenant.AppPath + "/sso/microsoft?redirect_uri=" + Uri.EscapeDataString(callbackUri);
            if (!string.IsNullOrWhiteSpace(user))
                signInUrl += "&login_hint=" + Uri.EscapeDataString(user.Trim());

            using (HttpListener listener = new HttpListener())
            {
                // HttpListener prefixes must end in '/', so one is added when missing; the
                // redirect_uri sent to the platform keeps the form without it.
                listener.Prefixes.Add(callbackUri.EndsWith("/") ? callbackUri : callbackUri + "/");
                listener.Start();
                try
                {
                    // UseShellExecute opens the URL with the system's default handler; if that
                    // fails, the address is printed so the user can open it by hand.
                    Process.Start(new ProcessStartInfo(signInUrl) { UseShellExecute = true });
                }
                catch (Exception)
                {
                    Console.WriteLine("[Quanelin] No browser could be opened. Open this address to sign in: " + signInUrl);
                }

                Task<HttpListenerContext> callback = listener.GetContextAsync();
                // After five minutes the method throws; the still-pending wait on the listener is
                // abandoned, and the listener is closed as the using block exits.
                if (await Task.WhenAny(callback, Task.Delay(CallbackTimeout)).ConfigureAwait(false) != callback)
                    throw new TimeoutException("Microsoft SSO was not completed within " + CallbackTimeout.TotalMinutes + " minutes.");

                HttpListenerContext context = await callback.ConfigureAwait(false);
                var query = context.Request.QueryString;
                string error = query["error"];
                string idToken = query["idToken"];
                // Success needs both no error parameter and a non-blank idToken; email and localId
                // are taken as they come and may be null.
                bool ok = string.IsNullOrWhiteSpace(error) && !string.IsNullOrWhiteSpace(idToken);

                byte[] page = Encoding.UTF8.GetBytes(ok
                    ? "<html><body>Quanelin sign-in complete. You can close this window.</body></html>"
                    : "<html><body>Quanelin sign-in failed. You can close this window.</body></html>");
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.ContentLength64 = page.Length;
                context.Response.OutputStream.Write(page, 0, page.Length);
                // Only this one request is served; a later request to the callback finds the
                // listener closed.
                context.Response.Close();

                if (!ok)
                    throw new InvalidOperationException("Microsoft SSO failed: " + (string.IsNullOrWhiteSpace(error) ? "no token was returned" : error));

                return new AuthDto
                {
                    TenantInfo = tenant,
                    Email = query["email"],
                    IdToken = idToken,
                    LocalId = query["localId"]
                };
            }
        }
    }
}
