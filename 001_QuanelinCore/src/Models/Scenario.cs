/*
 * JSON-mapped record for a scenario within a project, carrying its model id, baseline flag, phase
 * number, active flag, timestamps and status.
 */
using Newtonsoft.Json;
using System;

namespace Quanelin.Core.Models
{
    public sealed class Scenario
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("projectId")]
        public string ProjectId { get; set; }

        [JsonProperty("modelId")]
        public string ModelId { get; set; }

        /// <summary>
        /// Non-nullable bools such as this one and IsActive read as false when the JSON omits them.
        /// </summary>
        [JsonProperty("baseline")]
        public bool Baseline { get; set; }

        [JsonProperty("phase")]
        public long Phase { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("isActive")]
        public bool IsActive { get; set; }

        /// <summary>
        /// Nullable, so a missing or null timestamp stays null instead of becoming a default date.
        /// </summary>
        [JsonProperty("created")]
        public DateTimeOffset? Created { get; set; }

        [JsonProperty("updated")]
        public DateTimeOffset? Updated { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }
    }
}
