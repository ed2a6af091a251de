/*
 * Signs a user in with email and password and turns the sign-in answer into the AuthDto that other
 * code uses as its session. The tenant and its API key come from the configured URL. The POST goes
 * either to the public identity toolkit host or to an emulator host. Errors from the sign-in
 * service surface through QuanelinApiClient.ReadSuccessAsync as an HttpRequestException labelled
 * Login.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quanelin.Core.Config;
using Quanelin.Core.Models;

namespace Quanelin.Core.Services
{
    /// <summary>
    /// Password sign-in through the Firebase Auth REST API of the tenant's environment. Setting
    /// FIREBASE_AUTH_EMULATOR_HOST=host:port sends the request to that emulator instead.
    /// </summary>
    public sealed class QuanelinAuthService
    {
        private readonly IAppConfig _config;

        public QuanelinAuthService(IAppConfig config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        public async Task<AuthDto> AuthenticateAsync(string user, string password)
        {
            // The API key is read only when the config is the concrete AppConfig; any other
            // IAppConfig passes null to FromUrl.
            TenantInfo tenant = TenantInfo.FromUrl(_config.QuanelinUrl, (_config as AppConfig)?.FirebaseApiKey);
            string emulatorHost = Environment.GetEnvironmentVariable("FIREBASE_AUTH_EMULATOR_HOST");
            string root = string.IsNullOrWhiteSpace(emulatorHost)
                ? "https://identitytoolkit.googleapis.com"
                : "http://" + emulatorHost.Trim() + "/identitytoolkit.googleapis.com";
            string url = root + "/v1/accounts:signInWithPassword?key=" + Uri.EscapeDataString(tenant.FirebaseApiKey ?? string.Empty);
            // Only the email is trimmed; the password is sent exactly as given.
            string body = JsonConvert.SerializeObject(new { email = (user ?? string.Empty).Trim(), password, returnSecureToken = true });

            using (HttpClient client = new HttpClient())
            using (StringContent content = new StringContent(body, Encoding.UTF8, "application/json"))
            using (HttpResponseMessage response = await client.PostAsync(url, content).ConfigureAwait(false))
            {
                JObject answer = JObject.Parse(await QuanelinApiClient.ReadSuccessAsync(response, "Login").ConfigureAwait(false));
                return new AuthDto
                {
                    TenantInfo = tenant,
                    Email = (string)answer["email"],
                    IdToken = (string)answer["idToken"],
                    LocalId = (string)answer["localId"]
                };
            }
        }
    }
}
