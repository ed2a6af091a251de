using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Quanelin.Core.Models.AppConfig
{
    /// <summary>
    /// Per-component configuration record, keyed by app code, component name and page name.
    /// </summary>
    public sealed class AppComponentConfigDto
    {
        [JsonProperty("id")]
        public int? Id { get; set; }

        [JsonProperty("appCode")]
        public string AppCode { get; set; }

        [JsonProperty("componentName")]
        public string ComponentName { get; set; }

        [JsonProperty("pageName")]
        public string PageName { get; set; }

        /// <summary>Component config as JSON value (e.g. JToken). Use GetComponentConfigJson() for string form.</summary>
        [JsonProperty("componentConfig")]
        public JToken ComponentConfig { get; set; }

        [JsonProperty("roles")]
        public List<AppComponentRoleDto> Roles { get; set; }

        /// <summary>
        /// Returns component config as a JSON string.
        /// A config held as a JSON string is returned as-is, avoiding double-encoding.
        /// </summary>
        public string GetComponentConfigJson()
        {
            // A missing config and a JSON null both give null rather than the text "null".
            if (ComponentConfig == null || ComponentConfig.Type == JTokenType.Null)
                return null;
            // A string token is returned as its raw text, so stored JSON text comes back as it was
            // instead of being quoted again.
            if (ComponentConfig.Type == JTokenType.String)
                return (string)ComponentConfig;
            // Objects and arrays are written compactly, without indentation.
            return ComponentConfig.ToString(Formatting.None);
        }
    }

    public sealed class AppComponentRoleDto
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("role")]
        public string Role { get; set; }
    }
}
