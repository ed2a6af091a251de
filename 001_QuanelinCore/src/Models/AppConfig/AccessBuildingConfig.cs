/*
 * Pairs a JSON-mapped switch and message for building access with a result type whose constructor
 * defaults to allowing access, with a stock message and reason.
 */
using Newtonsoft.Json;

namespace Quanelin.Core.Models.AppConfig
{
    public sealed class AccessBuildingConfig
    {
        /// <summary>
        /// Nullable, so a missing key stays distinct from an explicit false.
        /// </summary>
        [JsonProperty("enabled")]
        public bool? Enabled { get; set; }

        [JsonProperty("disabledMessage")]
        public string DisabledMessage { get; set; }
    }

    public sealed class AccessBuildingAuthorizationResult
    {
        public bool CanAccess { get; set; }
        public string DisabledMessage { get; set; }
        public string Reason { get; set; }

        public AccessBuildingAuthorizationResult()
        {
            CanAccess = true;
            DisabledMessage = "Please get in touch with the Quanelin team to update your license.";
            Reason = "Allowed by default.";
        }
    }
}
