/*
 * Decides whether a session's tenant may use building access. It fetches the tenant's component
 * config through QuanelinApiClient and reads the flag inside it. The first matching record is
 * parsed in two steps: first the platform's record list, then the config JSON the record holds, as
 * an AccessBuildingConfig. A failure on the way, a missing record or a missing flag all become a
 * denial built by Deny, which carries the record's disabled message when it has one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Quanelin.Core.Models;
using Quanelin.Core.Models.AppConfig;

namespace Quanelin.Core.Services
{
    /// <summary>
    /// Reads the tenant's building-access record. Access is granted only when the record says
    /// enabled:true; a disabled record, and a record that cannot be read, both deny.
    /// </summary>
    public sealed class AccessBuildingConfigService
    {
        private const string AppCode = "rhino";
        private const string ComponentName = "accessBuilding";
        private const string PageName = "scenario";

        public async Task<AccessBuildingAuthorizationResult> EvaluateAccessAsync(AuthDto auth)
        {
            AccessBuildingConfig config;
            try
            {
                string json = await new QuanelinApiClient(auth).SendAsync(
                    HttpMethod.Get,
                    "/api/app-component-configs?appCode=" + AppCode + "&componentName=" + ComponentName + "&pageName=" + PageName,
                    null,
                    CancellationToken.None).ConfigureAwait(false);
                // An empty list or a JSON null body gives a null record, which ends in the
                // unreadable denial below.
                AppComponentConfigDto record = JsonConvert.DeserializeObject<List<AppComponentConfigDto>>(json)?.FirstOrDefault();
                string configJson = record?.GetComponentConfigJson();
                config = configJson == null ? null : JsonConvert.DeserializeObject<AccessBuildingConfig>(configJson);
            }
            catch (Exception ex)
            {
                return Deny(null, "The building access record could not be read: " + ex.Message);
            }

            // Enabled is nullable, so a config that omits the flag is refused as unreadable, not
            // as disabled.
            if (config == null || config.Enabled == null)
                return Deny(config?.DisabledMessage, "The building access record could not be read.");
            if (config.Enabled == false)
                return Deny(config.DisabledMessage, "Building access is disabled for this tenant.");

            return new AccessBuildingAuthorizationResult { CanAccess = true, Reason = "Building access is enabled for this tenant." };
        }

        private static AccessBuildingAuthorizationResult Deny(string disabledMessage, string reason)
        {
            var result = new AccessBuildingAuthorizationResult { CanAccess = false, Reason = reason };
            // A blank message is not copied, so DisabledMessage is set only when there is text to
            // show.
            if (!string.IsNullOrWhiteSpace(disabledMessage))
                result.DisabledMessage = disabledMessage;
            return result;
        }
    }
}
