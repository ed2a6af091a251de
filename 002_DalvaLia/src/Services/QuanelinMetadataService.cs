/*
 * ApplyToAttributes always writes an identity set (generated flag, id, nature, model or
 * project/scenario ids) and adds name, type and facet keys only when ShouldWriteStandardProperties
 * allows. IsGeneratedQuanelinObject recognises such objects by the generated flag. Audit walks
 * every document object, looks only at flagged ones, and counts which carry an id, the complete
 * standard set, or keys under the prefixes ContainsLegacyMetadataClutter lists; keys such as those
 * ApplyMapping puts into element metadata count there. MetadataAuditResult turns these counts into
 * a text report, and BuildPrintableMetadata lists one object's quanelin: keys with standard keys
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Rhino.DocObjects;
using DalvaLia.Models;

namespace DalvaLia.Services
{
    /// <summary>
    /// Writes QUANELIN identity and standard properties to Rhino object user strings, and audits or
    /// prints them back.
    /// </summary>
    internal static class QuanelinMetadataService
    {
        /// <summary>
        /// Throws on null attributes or element; a null model simply omits the model, project and
        /// scenario keys.
        /// </summary>
        public static void ApplyToAttributes(ObjectAttributes attributes, QuanelinModelDto model, QuanelinElementDto element, string objectName, string layerName, QuanelinMetadataMode metadataMode)
        {
            if (attributes == null) throw new ArgumentNullException(nameof(attributes));
            if (element == null) throw new ArgumentNullException(nameof(element));

            // Every generated Rhino object must always carry its stable QUANELIN identity,
            // even when the receive operation is using a compact scalar-only metadata profile.
            Set(attributes, "quanelin:generated", "true");
            // Set turns null into an empty string, so the id key exists even for a null Id; Audit
            // still counts that object as missing an id because it checks the value.
            Set(attributes, "quanelin:id", element.Id);
            Set(attributes, "quanelin:nature", element.Nature);

            if (model != null)
            {
                // The model id is always written; project and scenario ids are added only when it
                // is blank, as the identity to use instead.
                Set(attributes, "quanelin:modelId", model.ModelId);
                if (string.IsNullOrWhiteSpace(model.ModelId))
                {
                    Set(attributes, "quanelin:projectId", model.ProjectId);
                    Set(attributes, "quanelin:scenarioId", model.ScenarioId);
                }
            }

            // In the compact profile the object ends with identity keys only.
            if (!ShouldWriteStandardProperties(model, metadataMode))
            {
                return;
            }

            Set(attributes, "quanelin:name", element.Name);
            Set(attributes, "quanelin:type", element.Type);
            Set(attributes, "quanelin:nature", element.Nature);
            // Blank facet JSON is written as "{}", so both facet keys are present whenever this
            // branch runs and Audit finds them.
            Set(attributes, "quanelin:facets", NormalizeJsonObject(element.FacetsJson));
            Set(attributes, "quanelin:dynamicFacets", NormalizeJsonObject(element.DynamicFacetsJson));
        }

        /// <summary>
        /// MapperConfigExtended always allows the standard keys; otherwise they are written only
        /// when SourceKind contains "building" anywhere, ignoring case, e.g. "building-model" or
        /// "Mixed-Building". A null model or kind gives false.
        /// </summary>
        public static bool ShouldWriteStandardProperties(QuanelinModelDto model, QuanelinMetadataMode metadataMode)
        {
            if (metadataMode == QuanelinMetadataMode.MapperConfigExtended)
            {
                return true;
            }

            var sourceKind = model == null ? null : model.SourceKind;
            if (sourceKind == null)
            {
                sourceKind = string.Empty;
            }
            return sourceKind.StartsWith("building-", StringComparison.OrdinalIgnoreCase) || sourceKind.IndexOf("building", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool IsGeneratedQuanelinObject(Rhino.DocObjects.RhinoObject rhinoObject)
        {
            // A null object or null attributes count as not generated; "TRUE" or "True" count as
            // generated.
            return rhinoObject?.Attributes != null && string.Equals(rhinoObject.Attributes.GetUserString("quanelin:generated"), "true", StringComparison.OrdinalIgnoreCase);
        }

        public static MetadataAuditResult Audit(Rhino.RhinoDoc doc)
        {
            var result = new MetadataAuditResult();
            // A null document yields a result with all counts at zero.
            if (doc == null) return result;

            foreach (var rhinoObject in doc.Objects)
            {
                if (!IsGeneratedQuanelinObject(rhinoObject)) continue;

                result.GeneratedObjectCount++;
                var attributes = rhinoObject.Attributes;
                // Unnamed objects are listed by their Guid in "D" form (hyphenated) so the report
                // can still point at them.
                var objectName = string.IsNullOrWhiteSpace(attributes.Name) ? rhinoObject.Id.ToString("D") : attributes.Name;
                var quanelinId = attributes.GetUserString("quanelin:id");

                if (string.IsNullOrWhiteSpace(quanelinId))
                {
                    result.ObjectsMissingElementId++;
                    result.MissingElementIdObjectNames.Add(objectName);
                }
                else
                {
                    result.ObjectsWithElementId++;
                }

                // These checks test only that the key exists, so keys written as empty strings
                // count as present, unlike the id, which must be non-blank.
                var hasName = HasUserString(attributes, "quanelin:name");
                var hasType = HasUserString(attributes, "quanelin:type");
                var hasNature = HasUserString(attributes, "quanelin:nature");
                var hasFacets = HasUserString(attributes, "quanelin:facets");
                var hasDynamic = HasUserString(attributes, "quanelin:dynamicFacets");
                if (hasFacets) result.ObjectsWithFacets++;
                if (hasDynamic) result.ObjectsWithDynamicFacets++;

                // Complete means a non-blank id plus all five keys. Nature is left out of the
                // partial test, so an object written in the compact profile, which has nature and
                // none of the other four, falls in neither count.
                if (!string.IsNullOrWhiteSpace(quanelinId) && hasName && hasType && hasNature && hasFacets && hasDynamic)
                {
                    result.ObjectsWithStandardProperties++;
                }
                else if (hasName || hasType || hasFacets || hasDynamic)
                {
                    result.ObjectsMissingStandardProperties++;
                    result.MissingStandardPropertyObjectNames.Add(objectName);
                }

                // Counted independently of the checks above, so an object can be both complete and
                // cluttered.
                if (ContainsLegacyMetadataClutter(attributes))
                {
                    result.ObjectsWithLegacyClutter++;
                }
            }

            return result;
        }

        public static string BuildPrintableMetadata(Rhino.DocObjects.RhinoObject rhinoObject, int maxValueLength)
        {
            if (rhinoObject == null || rhinoObject.Attributes == null) return "No Rhino object selected.";
            var strings = rhinoObject.Attributes.GetUserStrings();
            if (strings == null || strings.Count == 0) return "Selected object does not contain QUANELIN metadata.";

            // Keeps only keys starting with "quanelin:" in any casing, puts the six standard keys
            // first in fixed order, then the rest by key with the default string comparer.
            var keys = strings.AllKeys
                .Where(k => k != null && k.StartsWith("quanelin:", StringComparison.OrdinalIgnoreCase))
                .OrderBy(k => StandardPropertySortOrder(k))
                .ThenBy(k => k)
                .ToList();
            if (keys.Count == 0) return "Selected object does not contain QUANELIN metadata.";

            var sb = new StringBuilder();
            // A null object name leaves the header ending after the colon.
            sb.AppendLine("QUANELIN metadata for object: " + rhinoObject.Attributes.Name);
            sb.AppendLine();
            foreach (var key in keys)
            {
                var value = rhinoObject.Attributes.GetUserString(key);
                sb.AppendLine(key + " = " + Truncate(value, maxValueLength));
            }
            return sb.ToString();
        }

        private static bool HasUserString(Rhino.DocObjects.ObjectAttributes attributes, string key)
        {
            if (attributes == null || string.IsNullOrWhiteSpace(key)) return false;
            var strings = attributes.GetUserStrings();
            if (strings == null) return false;
            // Keys are compared case-insensitively by scanning all user strings, and the
            // collection is fetched again on every call.
            return strings.AllKeys.Any(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
        }

        private static bool ContainsLegacyMetadataClutter(Rhino.DocObjects.ObjectAttributes attributes)
        {
            if (attributes == null) return false;
            var strings = attributes.GetUserStrings();
            if (strings == null) return false;
            foreach (var key in strings.AllKeys)
            {
                if (string.IsNullOrWhiteSpace(key)) continue;
                // None of the standard keys starts with these prefixes, so a freshly written
                // full-profile object is not flagged; "quanelin:revit" and "quanelin:rhino" match
                // any key that continues from them.
                if (string.Equals(key, "quanelin:sourceJson", StringComparison.OrdinalIgnoreCase)
                    || key.StartsWith("quanelin:mapperConfig:", StringComparison.OrdinalIgnoreCase)
                    || key.StartsWith("quanelin:property:", StringComparison.OrdinalIgnoreCase)
                    || key.StartsWith("quanelin:mapperProperty:", StringComparison.OrdinalIgnoreCase)
                    || key.StartsWith("quanelin:revit", StringComparison.OrdinalIgnoreCase)
                    || key.StartsWith("quanelin:rhino", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private static int StandardPropertySortOrder(string key)
        {
            if (string.Equals(key, "quanelin:id", StringComparison.OrdinalIgnoreCase)) return 0;
            if (string.Equals(key, "quanelin:name", StringComparison.OrdinalIgnoreCase)) return 1;
            if (string.Equals(key, "quanelin:type", StringComparison.OrdinalIgnoreCase)) return 2;
            if (string.Equals(key, "quanelin:nature", StringComparison.OrdinalIgnoreCase)) return 3;
            if (string.Equals(key, "quanelin:facets", StringComparison.OrdinalIgnoreCase)) return 4;
            if (string.Equals(key, "quanelin:dynamicFacets", StringComparison.OrdinalIgnoreCase)) return 5;
            // Any other key gets 100, so the standard keys always sort ahead of it.
            return 100;
        }

        private static string NormalizeJsonObject(string json)
        {
            return string.IsNullOrWhiteSpace(json) ? "{}" : json;
        }

        private static void Set(ObjectAttributes attributes, string key, string value)
        {
            if (attributes == null || string.IsNullOrWhiteSpace(key)) return;
            // Keys are still written when the value is null, holding an empty string.
            attributes.SetUserString(key, value ?? string.Empty);
        }

        private static string Truncate(string value, int maxLength)
        {
            // A limit of zero or less disables truncation; a 50-character value with limit 20
            // prints its first 20 characters plus "..." (23 in all).
            if (string.IsNullOrEmpty(value) || maxLength <= 0 || value.Length <= maxLength) return value;
            return value.Substring(0, maxLength) + "...";
        }

        /// <summary>
        /// Filled only by Audit; the name lists keep every offending object, though the report
        /// prints at most ten of each.
        /// </summary>
        public sealed class MetadataAuditResult
        {
            public int GeneratedObjectCount { get; set; }
            public int ObjectsWithElementId { get; set; }
            public int ObjectsMissingElementId { get; set; }
            public int ObjectsWithStandardProperties { get; set; }
            public int ObjectsMissingStandardProperties { get; set; }
            public int ObjectsWithFacets { get; set; }
            public int ObjectsWithDynamicFacets { get; set; }
            public int ObjectsWithLegacyClutter { get; set; }
            public List<string> MissingElementIdObjectNames { get; } = new List<string>();
            public List<string> MissingStandardPropertyObjectNames { get; } = new List<string>();

            /// <summary>
            /// All counts are always printed; each name list appears only when non-empty, capped at
            /// its first ten names, with no note of how many were left out.
            /// </summary>
            public string ToSummaryText()
            {
                var sb = new StringBuilder();
                sb.AppendLine("QUANELIN Metadata Audit (P4D-33658)");
                sb.AppendLine("Generated objects: " + GeneratedObjectCount);
                sb.AppendLine("With quanelin:id: " + ObjectsWithElementId);
                sb.AppendLine("Missing quanelin:id: " + ObjectsMissingElementId);
                sb.AppendLine("With standard meaningful properties: " + ObjectsWithStandardProperties);
                sb.AppendLine("Missing one or more standard properties: " + ObjectsMissingStandardProperties);
                sb.AppendLine("With quanelin:facets: " + ObjectsWithFacets);
                sb.AppendLine("With quanelin:dynamicFacets: " + ObjectsWithDynamicFacets);
                sb.AppendLine("Objects still containing legacy metadata clutter: " + ObjectsWithLegacyClutter);
                if (MissingElementIdObjectNames.Count > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine("Objects missing quanelin:id:");
                    foreach (var name in MissingElementIdObjectNames.Take(10)) sb.AppendLine("- " + name);
                }
                if (MissingStandardPropertyObjectNames.Count > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine("Objects missing standard meaningful properties:");
                    foreach (var name in MissingStandardPropertyObjectNames.Take(10)) sb.AppendLine("- " + name);
                }
                return sb.ToString();
            }
        }
    }
}
