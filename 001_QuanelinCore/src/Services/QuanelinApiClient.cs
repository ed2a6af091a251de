/*
 * Wraps the platform's REST calls for one session. The constructor fixes the base URL from the
 * session's tenant. Each public method builds a path and passes it to SendAsync, which attaches
 * the bearer token and hands the answer to ReadSuccessAsync. Project search pages through results
 * with one POST per page, while scenarios and raw models are single GETs. ReadSuccessAsync is also
 * used by the password sign-in service to turn a non-2xx answer into an HttpRequestException
 * carrying the server's message.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quanelin.Core.Models;

namespace Quanelin.Core.Services
{
    /// <summary>
    /// Platform calls made with a signed-in session; every request carries the session's id token
    /// as its bearer token, under the tenant's base URL and app path.
    /// </summary>
    public sealed class QuanelinApiClient
    {
        private const int ProjectsPerPage = 50;
        private readonly AuthDto _auth;
        private readonly string _baseUrl;

        public QuanelinApiClient(AuthDto auth)
        {
            _auth = auth ?? throw new ArgumentNullException(nameof(auth));
            if (auth.TenantInfo == null)
                throw new ArgumentException("The session has no tenant information.", nameof(auth));
            _baseUrl = auth.TenantInfo.BaseUrl.TrimEnd('/') + auth.TenantInfo.AppPath;
        }

        /// <summary>
        /// Fetches every page that matches the query, in the platform's order.
        /// </summary>
        public async Task<List<Project>> GetProjectsAsync(ProjectQuery query, CancellationToken cancellationToken)
        {
            var projects = new List<Project>();
            // Pages are numbered from 1, and the loop has no fixed end; it stops only at the
            // return below.
            for (int page = 1; ; page++)
            {
                ProjectPayload payload = ProjectPayload.Create(_auth.GetUserId(), query, page, ProjectsPerPage, includeStatusFilter: true);
                var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                JObject answer = JObject.Parse(await SendAsync(HttpMethod.Post, "/api/projects/search", content, cancellationToken).ConfigureAwait(false));
                // A missing or null items field counts as an empty page, which ends the loop.
                List<Project> items = answer["items"]?.ToObject<List<Project>>() ?? new List<Project>();
                projects.AddRange(items);
                // If the answer has no total, the count so far is used, so the loop stops after
                // the first page. Example: total 120 with 50 per page gives pages of 50, 50 and
                // 20, and the loop returns after page 3, when the count reaches 120.
                long total = (long?)answer["total"] ?? projects.Count;
                if (items.Count == 0 || projects.Count >= total)
                    return projects;
            }
        }

        public async Task<List<Scenario>> GetScenariosAsync(string projectId)
        {
            // A null id becomes an empty segment, giving "/api/projects//scenarios", rather than
            // an exception; these calls pass CancellationToken.None, so they cannot be cancelled.
            string json = await SendAsync(HttpMethod.Get, "/api/projects/" + Uri.EscapeDataString(projectId ?? string.Empty) + "/scenarios", null, CancellationToken.None).ConfigureAwait(false);
            // A JSON null body yields an empty list instead of null.
            return JsonConvert.DeserializeObject<List<Scenario>>(json) ?? new List<Scenario>();
        }

        public Task<string> GetModelRawJsonAsync(string modelId)
        {
            // The model body is returned as raw text, without parsing.
            return SendAsync(HttpMethod.Get, "/api/models/" + Uri.EscapeDataString(modelId ?? string.Empty), null, CancellationToken.None);
        }

        internal async Task<string> SendAsync(HttpMethod method, string path, HttpContent content, CancellationToken cancellationToken)
        {
            // A new HttpClient is made for each request. Disposing the request also disposes its
            // content, so the StringContent built by GetProjectsAsync is freed here.
            using (HttpClient client = new HttpClient())
            using (HttpRequestMessage request = new HttpRequestMessage(method, _baseUrl + path) { Content = content })
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _auth.IdToken);
                using (HttpResponseMessage response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    // The label, for example "POST /api/projects/search", opens the error text if
                    // the call fails.
                    return await ReadSuccessAsync(response, method + " " + path).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Returns the body of a 2xx answer; any other answer throws with the server's
        /// error.message when it gives one.
        /// </summary>
        internal static async Task<string> ReadSuccessAsync(HttpResponseMessage response, string what)
        {
            // The body is read before the status is checked so it can serve as the error text.
            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
                return body;

            string message = null;
            try
            {
                // A body that is not a JSON object throws JsonException, which is swallowed so the
                // raw body becomes the message; a JSON object without error.message gives null.
                message = (string)JObject.Parse(body).SelectToken("error.message");
            }
            catch (JsonException)
            {
            }
            // Example: a 404 whose body is {"error":{"message":"Project not found: x"}} gives "GET
            // /api/projects/x/scenarios failed (404 NotFound): Project not found: x".
            throw new HttpRequestException(what + " failed (" + (int)response.StatusCode + " " + response.StatusCode + "): " +
                (string.IsNullOrWhiteSpace(message) ? body : message));
        }
    }
}
