/*
 * Loads one Rhino mapper configuration per process and uses it to choose a mapping rule for each
 * incoming element DTO. GetDefaultConfig tries a list of file paths, then an embedded resource,
 * then an empty built-in config, and caches whichever it reaches under a lock. FindMapping and
 * ApplyMapping both go through it, so the first call pays the loading cost. ApplyMapping calls
 * FindMapping, copies the rule's target layer and object type onto the element, and records
 * config, rule and per-property values from the element's source JSON as metadata entries. The
 * classes at the end give the JSON shape Newtonsoft deserialises.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DalvaLia.Models;

namespace DalvaLia.Services
{
    internal static class QuanelinMapperConfigService
    {
        /// <summary>
        /// Combined with several base directories by GetDefaultMapperConfigPaths; the backslash
        /// inside is passed through Path.Combine unchanged.
        /// </summary>
        private const string DefaultRelativePath = "Resources\\MapperConfig.Rhino.json";
        /// <summary>
        /// Manifest resource read only after every file candidate is missing or fails to load.
        /// </summary>
        private const string EmbeddedConfigName = "DalvaLia.Resources.MapperConfig.Rhino.json";
        /// <summary>
        /// Guards both cached fields, so concurrent first calls load the config once.
        /// </summary>
        private static readonly object Sync = new object();
        private static RhinoMapperConfig _cachedConfig;
        /// <summary>
        /// Where the cached config came from: a file path, "embedded:" plus the resource name, or
        /// null for the empty fallback.
        /// </summary>
        private static string _cachedPath;

        public static RhinoMapperConfig GetDefaultConfig()
        {
            lock (Sync)
            {
                // Once anything is cached, including the empty fallback, no further loading
                // happens; nothing in this class clears the cache.
                if (_cachedConfig != null) return _cachedConfig;

                var quanelinAssembly = typeof(QuanelinMapperConfigService).Assembly;
                QuanelinLogger.Info($"[P4D-33751][MapperConfig] plugin={quanelinAssembly.Location}");

                foreach (var candidate in GetDefaultMapperConfigPaths())
                {
                    // Missing files are skipped without logging; only files that exist but fail to
                    // read or validate produce an error line.
                    if (!File.Exists(candidate)) continue;
                    try
                    {
                        // ReadConfig throws on JSON without a usable item, so the assignment never
                        // happens and the loop moves on to the next candidate with the cache still
                        // empty.
                        _cachedConfig = ReadConfig(File.ReadAllText(candidate), candidate);
                        _cachedPath = candidate;
                        QuanelinLogger.Info($"Loaded Rhino mapper config: {candidate} items={_cachedConfig.MappingItems.Count}");
                        return _cachedConfig;
                    }
                    catch (System.Exception ex)
                    {
                        QuanelinLogger.Error($"[P4D-33751][MapperConfig] Could not load {candidate}; trying the next config source.", ex);
                    }
                }

                try
                {
                    using (var stream = quanelinAssembly.GetManifestResourceStream(EmbeddedConfigName))
                    {
                        if (stream != null)
                        {
                            using (var reader = new StreamReader(stream))
                            {
                                // The path is set before parsing; if ReadConfig throws here, it is
                                // reset to null further down, so a failed resource is never
                                // reported as the source.
                                _cachedPath = "embedded:" + EmbeddedConfigName;
                                _cachedConfig = ReadConfig(reader.ReadToEnd(), _cachedPath);
                            }
                            QuanelinLogger.Info($"[P4D-33751][MapperConfig] Loaded bundled Rhino mapper config: {_cachedPath} items={_cachedConfig.MappingItems.Count}");
                            return _cachedConfig;
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    QuanelinLogger.Error("[P4D-33751][MapperConfig] Failed to load bundled Rhino mapper config.", ex);
                }

                QuanelinLogger.Warn("[P4D-33751][MapperConfig] No valid external or bundled config was found. Mapped spatial elements cannot be generated.");
                _cachedPath = null;
                // An empty rule list makes FindMapping return null for every element, so
                // ApplyMapping writes matched=false and MapperConfigVersion becomes "missing".
                _cachedConfig = new RhinoMapperConfig { SchemaVersion = "missing", FromScheme = "cubs", ToScheme = "rhino", MappingItems = new List<RhinoMapperConfigItem>() };
                return _cachedConfig;
            }
        }

        private static RhinoMapperConfig ReadConfig(string json, string source)
        {
            var config = JsonConvert.DeserializeObject<RhinoMapperConfig>(json);
            // A config counts as usable when at least one item is non-null with a non-null
            // FromType; the remaining items may still be null, which IsMatch and the fallback
            // filter tolerate.
            if (config == null || config.MappingItems == null || !config.MappingItems.Any(item => item != null && item.FromType != null))
            {
                throw new InvalidDataException("Rhino mapper config has no usable mapping items.");
            }

            // SourcePath is excluded from JSON, so it is only ever filled here from the caller's
            // source label.
            config.SourcePath = source;
            return config;
        }

        public static RhinoMapperConfigItem FindMapping(QuanelinElementDto element)
        {
            if (element == null) return null;
            var config = GetDefaultConfig();
            if (config == null || config.MappingItems == null || config.MappingItems.Count == 0) return null;

            // Exact pass: every non-blank rule field must equal the element's field,
            // case-insensitively after trimming; blank rule fields act as wildcards. E.g. for type
            // "room", product type "office", a rule {type:"room"} scores 2 and {type:"room",
            // productType:"office"} scores 6, so the second wins. OrderByDescending is stable, so
            // on equal scores the earlier item in the file wins.
            var exact = config.MappingItems
                .Where(item => IsMatch(item, element))
                .OrderByDescending(item => Specificity(item))
                .FirstOrDefault();
            if (exact != null) return exact;

            // Second pass only for elements whose nature is blank or "generic": the rule's nature
            // is ignored, but the rule must name both type and product type and both must match.
            // E.g. a generic element of type "room"/"office" can take a rule written for nature
            // "space".
            var nature = (element.Nature ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(nature) || string.Equals(nature, "generic", StringComparison.OrdinalIgnoreCase))
            {
                return config.MappingItems
                    .Where(item => item != null && item.FromType != null && !string.IsNullOrWhiteSpace(item.FromType.Type) && !string.IsNullOrWhiteSpace(item.FromType.ProductType) && Matches(item.FromType.Type, element.Type) && Matches(item.FromType.ProductType, element.ProductType))
                    .OrderByDescending(item => Specificity(item))
                    .FirstOrDefault();
            }

            // An element with a specific nature and no exact match gets no rule.
            return null;
        }

        public static void ApplyMapping(JObject sourceElementJson, QuanelinElementDto element)
        {
            if (element == null) return;

            var config = GetDefaultConfig();
            var mapping = FindMapping(element);

            // Config-level keys are written whether or not a rule matches; AddMetadata drops blank
            // values, so with the empty fallback no source entry appears.
            element.MapperConfigVersion = config?.SchemaVersion;
            AddMetadata(element, "quanelin:mapperConfig:schemaVersion", config?.SchemaVersion);
            AddMetadata(element, "quanelin:mapperConfig:fromScheme", config?.FromScheme);
            AddMetadata(element, "quanelin:mapperConfig:toScheme", config?.ToScheme);
            AddMetadata(element, "quanelin:mapperConfig:source", !string.IsNullOrWhiteSpace(_cachedPath) ? _cachedPath : config?.SourcePath);

            // MapperConfigMatched is left as it was on a miss; only the metadata entry reports
            // false.
            if (mapping == null)
            {
                AddMetadata(element, "quanelin:mapperConfig:matched", "false");
                return;
            }

            element.MapperConfigMatched = true;
            // Only a rule found by the generic second pass can carry a non-blank nature that
            // differs from the element's, so this flag marks that path.
            if (!Matches(mapping.FromType?.Nature, element.Nature))
            {
                AddMetadata(element, "quanelin:mapperConfig:natureFallback", "true");
            }
            // A null ToType sets all four fields to null, replacing earlier values, and the
            // matching metadata entries are then skipped as blank.
            element.MapperConfigSourceRevitCategory = mapping.ToType?.SourceRevitCategory;
            element.RhinoLayerCategory = mapping.ToType?.LayerCategory;
            element.RhinoLayerSubCategory = mapping.ToType?.LayerSubCategory;
            element.RhinoObjectType = mapping.ToType?.ObjectType;

            AddMetadata(element, "quanelin:mapperConfig:matched", "true");
            AddMetadata(element, "quanelin:mapperConfig:sourceRevitCategory", mapping.ToType?.SourceRevitCategory);
            AddMetadata(element, "quanelin:mapperConfig:rhinoObjectType", mapping.ToType?.ObjectType);
            AddMetadata(element, "quanelin:mapperConfig:rhinoLayerCategory", mapping.ToType?.LayerCategory);
            AddMetadata(element, "quanelin:mapperConfig:rhinoLayerSubCategory", mapping.ToType?.LayerSubCategory);
            AddMetadata(element, "quanelin:mapperConfig:fromNature", mapping.FromType?.Nature);
            AddMetadata(element, "quanelin:mapperConfig:fromType", mapping.FromType?.Type);
            AddMetadata(element, "quanelin:mapperConfig:fromProductType", mapping.FromType?.ProductType);

            // Kept as a raw JObject: two values are read by token path, and the whole object is
            // stored as compact JSON.
            if (mapping.SourceFamilyMapping != null)
            {
                var resolution = mapping.SourceFamilyMapping.SelectToken("typeResolution")?.ToString();
                var fallback = mapping.SourceFamilyMapping.SelectToken("quanelinDefaultFamily")?.ToString();
                element.SourceFamilyMappingTypeResolution = resolution;
                element.SourceFamilyMappingFamily = fallback;
                AddMetadata(element, "quanelin:mapperConfig:sourceFamilyMapping", mapping.SourceFamilyMapping.ToString(Formatting.None));
                AddMetadata(element, "quanelin:mapperConfig:typeResolution", resolution);
                AddMetadata(element, "quanelin:mapperConfig:quanelinDefaultFamily", fallback);
            }

            // Without source JSON or property rules only the type-level mapping is applied.
            if (sourceElementJson == null || mapping.Properties == null) return;

            // Each property rule needs a non-blank userString and a non-blank resolved value; the
            // value is stored under the userString as given and, if a display name exists, again
            // under "quanelin:mapperProperty:" plus that name.
            foreach (var property in mapping.Properties)
            {
                var userString = property.ToProperty?.UserString;
                var displayName = property.ToProperty?.DisplayName;
                if (string.IsNullOrWhiteSpace(userString)) continue;

                var value = ResolveMappedValue(sourceElementJson, property);
                if (string.IsNullOrWhiteSpace(value)) continue;

                AddMetadata(element, userString, value);
                if (!string.IsNullOrWhiteSpace(displayName))
                {
                    AddMetadata(element, "quanelin:mapperProperty:" + displayName, value);
                }
            }
        }

        /// <summary>
        /// Value order: a flagged override first; then an unflagged override when no facet is
        /// given; otherwise the facet is looked up in the source JSON. A null or missing result
        /// makes ApplyMapping skip the property.
        /// </summary>
        private static string ResolveMappedValue(JObject sourceElementJson, RhinoMapperProperty property)
        {
            if (property == null) return null;

            var from = property.FromProperty;
            if (property.OverrideFromProperty && from != null && from.ValueOverride != null)
            {
                return TokenToString(from.ValueOverride);
            }

            if (from != null && from.ValueOverride != null && string.IsNullOrWhiteSpace(from.Facet))
            {
                return TokenToString(from.ValueOverride);
            }

            var facet = from?.Facet;
            if (string.IsNullOrWhiteSpace(facet)) return null;

            JToken token = null;
            // Any casing of "id" reads the top-level "id" property directly, so facet "ID" still
            // finds it.
            if (string.Equals(facet, "id", StringComparison.OrdinalIgnoreCase))
            {
                token = sourceElementJson["id"];
            }
            else
            {
                // Any other facet is a JSON path, e.g. "facets.level" on {"facets":{"level":"L2"}}
                // gives "L2".
                token = sourceElementJson.SelectToken(facet);
            }

            if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined) return null;
            return TokenToString(token);
        }

        /// <summary>
        /// Scalars become their plain text without JSON quotes; objects and arrays become compact
        /// JSON; JSON null and undefined become null.
        /// </summary>
        private static string TokenToString(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined) return null;
            if (token.Type == JTokenType.Object || token.Type == JTokenType.Array)
            {
                return token.ToString(Formatting.None);
            }
            return token.ToString();
        }

        private static bool IsMatch(RhinoMapperConfigItem item, QuanelinElementDto element)
        {
            if (item == null || item.FromType == null || element == null) return false;
            return Matches(item.FromType.Nature, element.Nature)
                && Matches(item.FromType.Type, element.Type)
                && Matches(item.FromType.ProductType, element.ProductType);
        }

        /// <summary>
        /// A blank rule value matches anything; a null element value is compared as empty, so it
        /// never matches a non-blank rule value.
        /// </summary>
        private static bool Matches(string ruleValue, string elementValue)
        {
            if (string.IsNullOrWhiteSpace(ruleValue)) return true;
            return string.Equals(ruleValue.Trim(), (elementValue ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Weights 1, 2 and 4 give each combination of filled fields its own score from 0 to 7, and
        /// a product type alone (4) outranks nature plus type (3).
        /// </summary>
        private static int Specificity(RhinoMapperConfigItem item)
        {
            if (item == null || item.FromType == null) return 0;
            var score = 0;
            if (!string.IsNullOrWhiteSpace(item.FromType.Nature)) score += 1;
            if (!string.IsNullOrWhiteSpace(item.FromType.Type)) score += 2;
            if (!string.IsNullOrWhiteSpace(item.FromType.ProductType)) score += 4;
            return score;
        }

        private static void AddMetadata(QuanelinElementDto element, string key, string value)
        {
            if (element == null || string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value)) return;
            element.Metadata[key] = value;
        }

        /// <summary>
        /// Candidates: the plugin's own folder (Resources subfolder, then root), then the AppDomain
        /// base directory and the current directory, Resources before root. A blank assembly
        /// location leaves out the two plugin-folder entries.
        /// </summary>
        private static IEnumerable<string> GetDefaultMapperConfigPaths()
        {
            var dir = Path.GetDirectoryName(typeof(QuanelinMapperConfigService).Assembly.Location);
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var candidates = new List<string>();

            if (!string.IsNullOrWhiteSpace(dir))
            {
                candidates.Add(Path.Combine(dir, DefaultRelativePath));
                candidates.Add(Path.Combine(dir, "MapperConfig.Rhino.json"));
            }

            candidates.AddRange(new[]
            {
                Path.Combine(baseDir, DefaultRelativePath),
                Path.Combine(Environment.CurrentDirectory, DefaultRelativePath),
                Path.Combine(baseDir, "MapperConfig.Rhino.json"),
                Path.Combine(Environment.CurrentDirectory, "MapperConfig.Rhino.json"),
            });

            // Case-insensitive Distinct drops repeats, e.g. when the plugin folder is also the
            // base directory.
            return candidates.Distinct(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Root of the mapper JSON; MappingItems defaults to an empty list, but an explicit null in the
    /// JSON can still replace it, which ReadConfig checks.
    /// </summary>
    internal sealed class RhinoMapperConfig
    {
        [JsonProperty("schemaVersion")] public string SchemaVersion { get; set; }
        [JsonProperty("fromScheme")] public string FromScheme { get; set; }
        [JsonProperty("toScheme")] public string ToScheme { get; set; }
        [JsonProperty("sourceTemplate")] public string SourceTemplate { get; set; }
        [JsonIgnore] public string SourcePath { get; set; }
        [JsonProperty("mappingItems")] public List<RhinoMapperConfigItem> MappingItems { get; set; } = new List<RhinoMapperConfigItem>();
    }

    internal sealed class RhinoMapperConfigItem
    {
        [JsonProperty("fromType")] public RhinoMapperFromType FromType { get; set; }
        [JsonProperty("toType")] public RhinoMapperToType ToType { get; set; }
        /// <summary>
        /// Left as untyped JSON so ApplyMapping can read keys by path and store the object
        /// verbatim.
        /// </summary>
        [JsonProperty("sourceFamilyMapping")] public JObject SourceFamilyMapping { get; set; }
        [JsonProperty("properties")] public List<RhinoMapperProperty> Properties { get; set; } = new List<RhinoMapperProperty>();
    }

    internal sealed class RhinoMapperFromType
    {
        [JsonProperty("nature")] public string Nature { get; set; }
        [JsonProperty("type")] public string Type { get; set; }
        [JsonProperty("productType")] public string ProductType { get; set; }
    }

    internal sealed class RhinoMapperToType
    {
        [JsonProperty("objectType")] public string ObjectType { get; set; }
        [JsonProperty("layerCategory")] public string LayerCategory { get; set; }
        [JsonProperty("layerSubCategory")] public string LayerSubCategory { get; set; }
        [JsonProperty("sourceRevitCategory")] public string SourceRevitCategory { get; set; }
    }

    internal sealed class RhinoMapperProperty
    {
        /// <summary>
        /// When true, a present ValueOverride wins even if a facet is also given.
        /// </summary>
        [JsonProperty("overrideFromProperty")] public bool OverrideFromProperty { get; set; }
        [JsonProperty("fromProperty")] public RhinoMapperFromProperty FromProperty { get; set; }
        [JsonProperty("toProperty")] public RhinoMapperToProperty ToProperty { get; set; }
    }

    internal sealed class RhinoMapperFromProperty
    {
        [JsonProperty("facet")] public string Facet { get; set; }
        /// <summary>
        /// Any JSON value is accepted; ResolveMappedValue turns objects and arrays into compact
        /// JSON text.
        /// </summary>
        [JsonProperty("valueOverride")] public JToken ValueOverride { get; set; }
        [JsonProperty("unit")] public string Unit { get; set; }
    }

    internal sealed class RhinoMapperToProperty
    {
        /// <summary>
        /// Used directly as the metadata key, with no prefix added.
        /// </summary>
        [JsonProperty("userString")] public string UserString { get; set; }
        [JsonProperty("displayName")] public string DisplayName { get; set; }
        [JsonProperty("sourceRevitParameter")] public string SourceRevitParameter { get; set; }
        [JsonProperty("unit")] public string Unit { get; set; }
    }
}
