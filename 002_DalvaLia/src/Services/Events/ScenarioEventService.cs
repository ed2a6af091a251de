/*
 * Sends one "scenario loaded" analytics event to an HTTP events endpoint without holding up the
 * caller. TrackScenarioLoaded snapshots the extra properties and hands the work to a thread-pool
 * task. That task checks the ids and the current session, merges default and extra properties, and
 * serializes the payload with nulls dropped. It then posts the payload with at most two attempts.
 * Any exception in the background path is logged as a warning and swallowed, so nothing reaches
 * the import that triggered it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Quanelin.Core.Models;
using Quanelin.Core.Services;

namespace DalvaLia.Services.Events
{
    internal sealed class ScenarioEventService
    {
        /// <summary>
        /// Fixed event name and source; the source value also fills the appId default property.
        /// </summary>
        private const string EventNameScenarioLoaded = "scenario_loaded";
        private const string SourceRhino = "rhino";

        /// <summary>
        /// Returns as soon as the work is queued. The task is neither awaited nor returned, so
        /// callers cannot observe whether the event was sent.
        /// </summary>
        public void TrackScenarioLoaded(
            string projectId,
            string projectName,
            string scenarioId,
            string scenarioName,
            string modelId,
            string importMode,
            string modelType,
            IDictionary<string, object> additionalProperties = null)
        {
            // Geometry generation is the priority. Event capture must never block or fail the import.
            // The caller's dictionary is copied before the hand-off, so later changes to it by the
            // caller do not reach the background task's copy.
            Dictionary<string, object> additionalPropertiesSnapshot = additionalProperties == null
                ? null
                : new Dictionary<string, object>(additionalProperties);

            Task.Run(() => TrackScenarioLoadedInternal(
                projectId,
                projectName,
                scenarioId,
                scenarioName,
                modelId,
                importMode,
                modelType,
                additionalPropertiesSnapshot));
        }

        private static void TrackScenarioLoadedInternal(
            string projectId,
            string projectName,
            string scenarioId,
            string scenarioName,
            string modelId,
            string importMode,
            string modelType,
            IDictionary<string, object> additionalProperties)
        {
            try
            {
                // At least one of project and scenario must be present. A project id alone passes
                // this check, while both blank stops here.
                if (string.IsNullOrWhiteSpace(projectId) && string.IsNullOrWhiteSpace(scenarioId))
                {
                    QuanelinLogger.Warn("[P4D-33656][Rhino] Skipping scenario loaded event. Project and scenario are both missing.");
                    return;
                }

                // A model id without a scenario id is rejected. A scenario id with no model id
                // proceeds, and ModelId is later left out of the JSON.
                if (!string.IsNullOrWhiteSpace(modelId) && string.IsNullOrWhiteSpace(scenarioId))
                {
                    QuanelinLogger.Warn("[P4D-33656][Rhino] Skipping scenario loaded event. modelId is available but scenarioId is missing.");
                    return;
                }

                // Session state is read on the background thread at send time, not at the moment
                // TrackScenarioLoaded was called.
                if (!SessionManager.Instance.IsAuthenticated)
                {
                    QuanelinLogger.Warn("[P4D-33656][Rhino] Skipping scenario loaded event. No active authenticated QUANELIN session is available.");
                    return;
                }

                AuthDto auth = SessionManager.Instance.GetAuth();
                if (auth == null || auth.TenantInfo == null)
                {
                    QuanelinLogger.Warn("[P4D-33656][Rhino] Skipping scenario loaded event. Authentication tenant information is unavailable.");
                    return;
                }

                // BaseUrl comes from the tenant info. A blank resulting URL or a blank id token is
                // turned away later in PostEventWithRetry.
                string eventsUrl = BuildScenarioEventsUrl(auth.TenantInfo.BaseUrl);
                string idToken = auth.IdToken;
                string userId = auth.GetUserId();

                // Extra properties overwrite defaults that have the same key, compared
                // case-sensitively; for example, an extra "importMode" replaces the one built from
                // the parameter. Blank keys and null values are skipped, so they cannot remove a
                // default.
                Dictionary<string, object> properties = BuildDefaultProperties(projectName, scenarioName, importMode, modelType);
                if (additionalProperties != null)
                {
                    foreach (KeyValuePair<string, object> property in additionalProperties)
                    {
                        if (string.IsNullOrWhiteSpace(property.Key) || property.Value == null)
                        {
                            continue;
                        }

                        properties[property.Key] = property.Value;
                    }
                }

                // Blank ids become null so the serializer below drops them. CreatedAt is the UTC
                // time of sending, in round-trip ISO 8601 form.
                ScenarioEventPayload payload = new ScenarioEventPayload
                {
                    EventName = EventNameScenarioLoaded,
                    Source = SourceRhino,
                    UserId = userId,
                    ProjectId = NullIfWhiteSpace(projectId),
                    ScenarioId = NullIfWhiteSpace(scenarioId),
                    ModelId = NullIfWhiteSpace(modelId),
                    CreatedAt = DateTime.UtcNow.ToString("O"),
                    Properties = properties
                };

                // NullValueHandling.Ignore leaves out null ids and a null UserId entirely instead
                // of writing JSON nulls.
                string body = JsonConvert.SerializeObject(
                    payload,
                    new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore
                    });

                QuanelinLogger.Info("[P4D-33656][Rhino] Posting scenario loaded event to " + eventsUrl +
                    ". ProjectId=" + payload.ProjectId +
                    ", ScenarioId=" + payload.ScenarioId +
                    ", ModelId=" + payload.ModelId +
                    ", Source=" + payload.Source +
                    ", ImportMode=" + importMode +
                    ", ModelType=" + modelType);

                // Every false path has already logged inside PostEventWithRetry, so only success
                // gets a message here.
                bool posted = PostEventWithRetry(eventsUrl, idToken, body);

                if (posted)
                {
                    QuanelinLogger.Info("[P4D-33656][Rhino] Scenario loaded event captured successfully. ScenarioId=" + payload.ScenarioId + ", ModelId=" + payload.ModelId);
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not its type or stack trace.
                QuanelinLogger.Warn("[P4D-33656][Rhino] Scenario loaded event capture failed. Rhino generation will remain successful. " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true on any 2xx status. A 5xx or 408 status, a timeout or any exception leads to
        /// the second attempt, while other non-success statuses return false at once.
        /// </summary>
        private static bool PostEventWithRetry(string eventsUrl, string idToken, string body)
        {
            if (string.IsNullOrWhiteSpace(eventsUrl) || string.IsNullOrWhiteSpace(idToken))
            {
                QuanelinLogger.Warn("[P4D-33656][Rhino] Event API URL or authentication token is missing.");
                return false;
            }

            try
            {
                // Adds TLS 1.2 to the process-wide protocol flags without removing others and
                // turns off Expect: 100-continue for all ServicePointManager connections. Errors
                // while setting these are ignored.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                ServicePointManager.Expect100Continue = false;
            }
            catch
            {
            }

            // At most two attempts, each followed by a 1.5 second pause when it does not return.
            for (int attempt = 1; attempt <= 2; attempt++)
            {
                try
                {
                    QuanelinLogger.Info("[P4D-33656][Rhino] Event API HTTP POST attempt " + attempt + "/2 started.");
                    using (HttpClient client = new HttpClient())
                    {
                        // The client timeout is made infinite so that this 30-second token bounds
                        // PostAsync. Its cancellation surfaces as OperationCanceledException and
                        // is logged below as a timeout.
                        using (CancellationTokenSource timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                        {
                            client.Timeout = Timeout.InfiniteTimeSpan;
                            // A new client is built for each attempt and carries the bearer id
                            // token, a JSON Accept header and a custom user agent.
                            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
                            client.DefaultRequestHeaders.Accept.Clear();
                            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                            client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "DalvaLiaPlugin");

                            using (StringContent content = new StringContent(body, Encoding.UTF8, "application/json"))
                            {
                                HttpResponseMessage response = client
                                    .PostAsync(eventsUrl, content, timeoutCts.Token)
                                    .GetAwaiter()
                                    .GetResult();
                                // The body is read for every status, success or not, and logged
                                // cut to 1000 characters.
                                string responseText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                                QuanelinLogger.Info("[P4D-33656][Rhino] Event API HTTP POST attempt " + attempt + "/2 completed. Status=" + (int)response.StatusCode + " " + response.StatusCode + ", Response=" + Trim(responseText, 1000));

                                if (response.IsSuccessStatusCode)
                                {
                                    return true;
                                }

                                // For example, a 400 or 401 returns false without a retry, while a
                                // 408, 500 or 503 falls through to the pause and the next attempt.
                                if ((int)response.StatusCode < 500 && response.StatusCode != HttpStatusCode.RequestTimeout)
                                {
                                    return false;
                                }
                            }
                        }
                    }
                }
                catch (OperationCanceledException ex)
                {
                    QuanelinLogger.Warn("[P4D-33656][Rhino] Event API HTTP POST attempt " + attempt + "/2 timed out after 30 seconds. " + ex.Message);
                }
                catch (HttpRequestException ex)
                {
                    QuanelinLogger.Warn("[P4D-33656][Rhino] Event API HTTP POST attempt " + attempt + "/2 failed due to HTTP request error. " + ex.Message);
                }
                catch (Exception ex)
                {
                    QuanelinLogger.Warn("[P4D-33656][Rhino] Event API HTTP POST attempt " + attempt + "/2 threw an exception. " + ex.Message);
                }

                Thread.Sleep(1500);
            }

            return false;
        }

        /// <summary>
        /// Normalizes the tenant base URL to an events endpoint after trimming spaces and trailing
        /// slashes. A URL already ending in the events path is kept, and one ending in the scenario
        /// path gets only "/events" added. The three known tenant hosts map to their app hosts, and
        /// any other URL gets the full events path appended. A blank base URL falls back to a fixed
        /// default endpoint, and "…/api/env/scenario/" becomes "…/api/env/scenario/events".
        /// </summary>
        private static string BuildScenarioEventsUrl(string baseUrl)
        {
            string trimmedBaseUrl = (baseUrl ?? string.Empty).Trim().TrimEnd('/');

            if (string.IsNullOrWhiteSpace(trimmedBaseUrl))
            {
                return "https://app-dev.platform.example/api/env/scenario/events";
            }

            if (trimmedBaseUrl.EndsWith("/api/env/scenario/events", StringComparison.OrdinalIgnoreCase))
            {
                return trimmedBaseUrl;
            }

            if (trimmedBaseUrl.EndsWith("/api/env/scenario", StringComparison.OrdinalIgnoreCase))
            {
                return trimmedBaseUrl + "/events";
            }

            if (trimmedBaseUrl.Equals("https://tenant.app-dev.platform.example", StringComparison.OrdinalIgnoreCase))
            {
                return "https://app-dev.platform.example/api/env/scenario/events";
            }

            if (trimmedBaseUrl.Equals("https://tenant.app-qa.platform.example", StringComparison.OrdinalIgnoreCase))
            {
                return "https://app-qa.platform.example/api/env/scenario/events";
            }

            if (trimmedBaseUrl.Equals("https://tenant.app.platform.example", StringComparison.OrdinalIgnoreCase))
            {
                return "https://app.platform.example/api/env/scenario/events";
            }

            if (trimmedBaseUrl.Equals("https://app-dev.platform.example", StringComparison.OrdinalIgnoreCase) ||
                trimmedBaseUrl.Equals("https://app-qa.platform.example", StringComparison.OrdinalIgnoreCase) ||
                trimmedBaseUrl.Equals("https://app.platform.example", StringComparison.OrdinalIgnoreCase))
            {
                return trimmedBaseUrl + "/api/env/scenario/events";
            }

            return trimmedBaseUrl + "/api/env/scenario/events";
        }

        /// <summary>
        /// importMode and modelType are always present, as empty strings when null. projectName and
        /// scenarioName appear only when non-blank.
        /// </summary>
        private static Dictionary<string, object> BuildDefaultProperties(
            string projectName,
            string scenarioName,
            string importMode,
            string modelType)
        {
            Dictionary<string, object> properties = new Dictionary<string, object>
            {
                ["plugin"] = "Rhino",
                ["appId"] = SourceRhino,
                ["pluginVersion"] = GetPluginVersion(),
                ["importMode"] = importMode ?? string.Empty,
                ["modelType"] = modelType ?? string.Empty
            };

            if (!string.IsNullOrWhiteSpace(projectName))
            {
                properties["projectName"] = projectName;
            }

            if (!string.IsNullOrWhiteSpace(scenarioName))
            {
                properties["scenarioName"] = scenarioName;
            }

            return properties;
        }

        /// <summary>
        /// Reads the executing assembly's version and falls back to "unknown" if it is null or the
        /// lookup throws.
        /// </summary>
        private static string GetPluginVersion()
        {
            try
            {
                Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                return version != null ? version.ToString() : "unknown";
            }
            catch
            {
                return "unknown";
            }
        }

        private static string NullIfWhiteSpace(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }

        /// <summary>
        /// Cuts to the first max characters with no marker added, so a 1500-character body with max
        /// 1000 keeps 1000. Null or empty input returns an empty string.
        /// </summary>
        private static string Trim(string text, int max)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            return text.Length <= max ? text : text.Substring(0, max);
        }

        /// <summary>
        /// JSON shape of the event; the JsonProperty attributes fix the camel-case field names
        /// regardless of the C# property names.
        /// </summary>
        private sealed class ScenarioEventPayload
        {
            [JsonProperty("eventName")]
            public string EventName { get; set; }

            [JsonProperty("source")]
            public string Source { get; set; }

            [JsonProperty("userId")]
            public string UserId { get; set; }

            [JsonProperty("projectId")]
            public string ProjectId { get; set; }

            [JsonProperty("scenarioId")]
            public string ScenarioId { get; set; }

            [JsonProperty("modelId")]
            public string ModelId { get; set; }

            [JsonProperty("createdAt")]
            public string CreatedAt { get; set; }

            [JsonProperty("properties")]
            public Dictionary<string, object> Properties { get; set; }
        }
    }
}
