/*
 * Turns one element of a loaded model into its Rhino presentation, and audits what was generated.
 * Build first derives a category from the element's nature and a leaf from its type, or from the
 * name or product type for service equipment. From those two it derives the colour, the clamped
 * opacity, the object name, the layer name and the material name. Callers pass the result to
 * EnsureLayer and ApplyMaterial, which find or add the Rhino layer and material and can share
 * name-to-index dictionaries across a batch, so each name is added once. Audit walks the document
 * afterwards and tallies generated objects, their names, layers, colours and materials.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using DalvaLia.Models;
using Rhino;
using Rhino.DocObjects;

namespace DalvaLia.Services
{
    internal static class QuanelinPresentationService
    {
        /// <summary>
        /// Holds the derived values for one element. Build fills every property, and nothing here
        /// checks them afterwards.
        /// </summary>
        public sealed class PresentationInfo
        {
            public string ObjectName { get; set; }
            public string LayerName { get; set; }
            public string LayerCategory { get; set; }
            public string LayerSubCategory { get; set; }
            public Color Color { get; set; }
            /// <summary>
            /// Build keeps this between 0.05 and 1.0.
            /// </summary>
            public double Opacity { get; set; }
            /// <summary>
            /// Encodes category, leaf, RGB and rounded opacity, so ApplyMaterial also uses it as
            /// the material cache key.
            /// </summary>
            public string MaterialName { get; set; }
        }

        /// <summary>
        /// Tallies filled by Audit. Layers and Materials are case-insensitive sorted sets, so names
        /// that differ only in case count once.
        /// </summary>
        public sealed class PresentationAuditResult
        {
            /// <summary>
            /// Counts every object the metadata service marks as generated, including those whose
            /// attributes are null and so reach no other tally.
            /// </summary>
            public int GeneratedObjectCount { get; set; }
            public int NamedObjectCount { get; set; }
            /// <summary>
            /// Counts objects whose layer index resolves to a layer with a nonblank name; the layer
            /// name itself is not checked.
            /// </summary>
            public int LayeredObjectCount { get; set; }
            public int ObjectColorCount { get; set; }
            public int MaterialObjectCount { get; set; }
            public SortedSet<string> Layers { get; } = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            public SortedSet<string> Materials { get; } = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Counts are totals, but each name list shows only the first 20 entries in sorted
            /// order, so with 25 layers the header reads 25 and five names are left out.
            /// </summary>
            public string ToSummaryText()
            {
                var sb = new StringBuilder();
                sb.AppendLine("QUANELIN Presentation Audit");
                sb.AppendLine("Generated objects: " + GeneratedObjectCount);
                sb.AppendLine("Named objects: " + NamedObjectCount);
                sb.AppendLine("Objects on QUANELIN layers: " + LayeredObjectCount);
                sb.AppendLine("Objects with explicit color: " + ObjectColorCount);
                sb.AppendLine("Objects with Rhino material: " + MaterialObjectCount);
                sb.AppendLine("QUANELIN layers: " + Layers.Count);
                sb.AppendLine("QUANELIN materials: " + Materials.Count);

                // Each list section is written only when its set has entries, so an empty audit
                // gives just the title and seven count lines.
                if (Layers.Count > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine("Layers:");
                    foreach (var layer in Layers.Take(20))
                        sb.AppendLine("- " + layer);
                }

                if (Materials.Count > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine("Materials:");
                    foreach (var material in Materials.Take(20))
                        sb.AppendLine("- " + material);
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// model may be null, which only drops the scenario part of the object name; element must
        /// not be null. Category and leaf are resolved first because the colour, the names and the
        /// layer all derive from them.
        /// </summary>
        public static PresentationInfo Build(QuanelinModelDto model, QuanelinElementDto element)
        {
            if (element == null)
                throw new ArgumentNullException(nameof(element));

            var category = ResolveNatureCategory(element);
            var subCategory = ResolveLayerLeaf(element);
            var color = ResolveColor(element, category, subCategory);
            // A source opacity of zero or below means fully opaque, and anything else is clamped
            // to 0.05..1.0. For example, 0 gives 1.0, 0.01 gives 0.05 and 1.7 gives 1.0, so a
            // material never becomes fully transparent.
            var opacity = Math.Max(0.05, Math.Min(1.0, element.SourceOpacity <= 0 ? 1.0 : element.SourceOpacity));

            return new PresentationInfo
            {
                ObjectName = BuildObjectName(model, element, category, subCategory),
                LayerName = BuildLayerName(category, subCategory),
                LayerCategory = category,
                LayerSubCategory = subCategory,
                Color = color,
                Opacity = opacity,
                MaterialName = BuildMaterialName(category, subCategory, color, opacity)
            };
        }

        /// <summary>
        /// Returns the index of the element's layer and adds the layer, in the presentation colour,
        /// on first use. The optional dictionary is keyed by full layer name and is checked before
        /// the document, so sharing one dictionary across a batch avoids repeated lookups. A null
        /// dictionary just means every call searches the document.
        /// </summary>
        public static int EnsureLayer(RhinoDoc doc, PresentationInfo presentation, IDictionary<string, int> layerCache)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (presentation == null) throw new ArgumentNullException(nameof(presentation));

            string key = presentation.LayerName;
            if (layerCache != null && layerCache.TryGetValue(key, out int cachedIndex))
                return cachedIndex;

            // A negative result means no layer with this name exists yet.
            int index = doc.Layers.Find(key, true);
            if (index < 0)
            {
                index = doc.Layers.Add(key, presentation.Color);
                // When Rhino rejects the name, the object goes to the current layer. That index is
                // then cached under the requested name, so later elements with the same layer name
                // land there too, with no second attempt and no second warning.
                if (index < 0)
                {
                    QuanelinLogger.Warn("Could not create layer '" + key + "'. Using current layer.");
                    index = doc.Layers.CurrentLayerIndex;
                }
            }

            if (layerCache != null)
                layerCache[key] = index;

            return index;
        }

        /// <summary>
        /// Points the attributes at a material named after the presentation and creates the
        /// material on a cache miss. Null arguments or a blank material name leave the attributes
        /// untouched.
        /// </summary>
        public static void ApplyMaterial(RhinoDoc doc, ObjectAttributes attributes, PresentationInfo presentation, IDictionary<string, int> materialCache)
        {
            if (doc == null || attributes == null || presentation == null)
                return;

            var materialName = presentation.MaterialName;
            if (string.IsNullOrWhiteSpace(materialName))
                return;

            int materialIndex;
            // Without a cache, every call adds a fresh material, even for a name already added.
            // With one, the first presentation to use a name fixes its look: opacities 0.601 and
            // 0.604 both print as 'A0.6', so the second reuses the first material.
            if (materialCache == null || !materialCache.TryGetValue(materialName, out materialIndex))
            {
                // Rhino transparency is the complement of opacity, so an opacity of 0.6 becomes a
                // transparency of 0.4.
                var material = new Material
                {
                    Name = materialName,
                    DiffuseColor = presentation.Color,
                    Transparency = 1.0 - presentation.Opacity
                };

                materialIndex = doc.Materials.Add(material);
                // A failed add returns a negative index and is not cached, so the next call with
                // this name tries again.
                if (materialCache != null && materialIndex >= 0)
                    materialCache[materialName] = materialIndex;
            }

            if (materialIndex >= 0)
            {
                // The source has to be the object, otherwise Rhino would use the layer's material
                // and ignore the index set here.
                attributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                attributes.MaterialIndex = materialIndex;
            }
        }

        /// <summary>
        /// Counts only the objects the metadata service recognises as generated; a null document
        /// gives an all-zero result. Layer and material indexes are checked against the table
        /// sizes, so a -1 or out-of-range index is skipped rather than read.
        /// </summary>
        public static PresentationAuditResult Audit(RhinoDoc doc)
        {
            var result = new PresentationAuditResult();
            if (doc == null)
                return result;

            foreach (var rhObj in doc.Objects)
            {
                if (!QuanelinMetadataService.IsGeneratedQuanelinObject(rhObj))
                    continue;

                result.GeneratedObjectCount++;
                var attrs = rhObj.Attributes;
                if (attrs == null)
                    continue;

                if (!string.IsNullOrWhiteSpace(attrs.Name))
                    result.NamedObjectCount++;

                if (attrs.LayerIndex >= 0 && attrs.LayerIndex < doc.Layers.Count)
                {
                    var layer = doc.Layers[attrs.LayerIndex];
                    if (layer != null && !string.IsNullOrWhiteSpace(layer.Name))
                    {
                        result.LayeredObjectCount++;
                        result.Layers.Add(layer.Name);
                    }
                }

                // Counts objects that take their colour from their own attributes rather than from
                // their layer.
                if (attrs.ColorSource == ObjectColorSource.ColorFromObject)
                    result.ObjectColorCount++;

                if (attrs.MaterialIndex >= 0 && attrs.MaterialIndex < doc.Materials.Count)
                {
                    var material = doc.Materials[attrs.MaterialIndex];
                    if (material != null && !string.IsNullOrWhiteSpace(material.Name))
                    {
                        result.MaterialObjectCount++;
                        result.Materials.Add(material.Name);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Maps nature to a layer category. Three known values get fixed spellings, and 'service'
        /// and 'services' both become 'Services'. A blank nature becomes 'Other', and any other
        /// text is humanised, so 'site' gives 'Site' and 'data_hall' gives 'Data Hall'.
        /// </summary>
        private static string ResolveNatureCategory(QuanelinElementDto element)
        {
            string nature = (element?.Nature ?? string.Empty).Trim();
            if (string.Equals(nature, "spatial", StringComparison.OrdinalIgnoreCase))
                return "Spatial";
            if (string.Equals(nature, "structural", StringComparison.OrdinalIgnoreCase))
                return "Structural";
            if (string.Equals(nature, "services", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(nature, "service", StringComparison.OrdinalIgnoreCase))
                return "Services";

            return string.IsNullOrWhiteSpace(nature) ? "Other" : HumanizeIdentifier(nature);
        }

        /// <summary>
        /// Picks the second layer segment. Only service equipment uses its Name, or its ProductType
        /// when Name is blank, so named equipment gets its own layer; everything else uses its
        /// type. For example, nature 'service', type 'equipment' and name 'chiller_unit' give
        /// 'Chiller Unit', and if both labels are blank the same element falls back to 'Equipment'.
        /// With no usable text the leaf is 'Elements'.
        /// </summary>
        private static string ResolveLayerLeaf(QuanelinElementDto element)
        {
            if (element == null)
                return "Elements";

            string nature = (element.Nature ?? string.Empty).Trim();
            string type = (element.Type ?? string.Empty).Trim();

            if ((string.Equals(nature, "services", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(nature, "service", StringComparison.OrdinalIgnoreCase)) &&
                string.Equals(type, "equipment", StringComparison.OrdinalIgnoreCase))
            {
                string equipmentLabel = !string.IsNullOrWhiteSpace(element.Name)
                    ? element.Name
                    : element.ProductType;

                if (!string.IsNullOrWhiteSpace(equipmentLabel))
                    return HumanizeIdentifier(equipmentLabel);
            }

            if (!string.IsNullOrWhiteSpace(type))
                return HumanizeIdentifier(type);

            return "Elements";
        }

        /// <summary>
        /// An explicit element colour always wins. Otherwise keywords in the element's text choose
        /// the colour. Only when no keyword matches does the category decide, ending in light grey.
        /// </summary>
        private static Color ResolveColor(QuanelinElementDto element, string category, string subCategory)
        {
            if (element != null && element.Color.HasValue)
                return element.Color.Value;

            // Keyword checks run in order on one lower-cased string built from type, product type,
            // name, nature and geometry type, and the first match wins. Because of this order,
            // "chiller room" resolves to the cooling colour before "room" can, and any text
            // containing "pod" also matches inside words such as "quanelin".
            string s = BuildSearchText(element);

            if (s.Contains("cooling") || s.Contains("chiller"))
                return Color.FromArgb(130, 180, 200);
            if (s.Contains("transformer"))
                return Color.FromArgb(170, 145, 120);
            if (s.Contains("generator") || s.Contains("generating set"))
                return Color.FromArgb(165, 120, 105);
            if (s.Contains("power train"))
                return Color.FromArgb(150, 160, 175);

            if (s.Contains("rack"))
                return Color.FromArgb(145, 115, 185);
            if (s.Contains("pod"))
                return Color.FromArgb(125, 165, 190);
            if (s.Contains("containment"))
                return Color.FromArgb(205, 145, 105);

            if (s.Contains("column"))
                return Color.FromArgb(145, 160, 175);
            if (s.Contains("beam"))
                return Color.FromArgb(120, 135, 150);
            if (s.Contains("slab") || s.Contains("floor"))
                return Color.FromArgb(210, 210, 205);

            if (s.Contains("wall"))
                return Color.FromArgb(205, 185, 175);
            if (s.Contains("roof"))
                return Color.FromArgb(190, 210, 190);

            if (s.Contains("parking"))
                return Color.FromArgb(160, 160, 160);
            if (s.Contains("driveway"))
                return Color.FromArgb(90, 90, 90);
            if (s.Contains("loading"))
                return Color.FromArgb(190, 175, 145);
            if (s.Contains("warehouse"))
                return Color.FromArgb(205, 205, 195);
            if (s.Contains("corridor"))
                return Color.FromArgb(210, 210, 210);
            if (s.Contains("space") || s.Contains("storey") || s.Contains("building"))
                return Color.FromArgb(225, 225, 225);

            // 'Architecture' and 'Site' can only arrive here through the humanised branch of
            // ResolveNatureCategory, from the natures 'architecture' and 'site'.
            if (string.Equals(category, "Services", StringComparison.OrdinalIgnoreCase))
                return Color.FromArgb(150, 170, 190);
            if (string.Equals(category, "Structural", StringComparison.OrdinalIgnoreCase))
                return Color.FromArgb(130, 145, 160);
            if (string.Equals(category, "Spatial", StringComparison.OrdinalIgnoreCase))
                return Color.FromArgb(225, 225, 225);
            if (string.Equals(category, "Architecture", StringComparison.OrdinalIgnoreCase))
                return Color.FromArgb(215, 205, 195);
            if (string.Equals(category, "Site", StringComparison.OrdinalIgnoreCase))
                return Color.FromArgb(150, 190, 150);

            return Color.LightGray;
        }

        /// <summary>
        /// For example, 'Structural' and 'Column' give 'QUANELIN - Structural - Column'. Both
        /// segments are sanitised, so a blank segment becomes 'Elements'.
        /// </summary>
        private static string BuildLayerName(string category, string subCategory)
        {
            return "QUANELIN - " + SanitizeSegment(category) + " - " + SanitizeSegment(subCategory);
        }

        /// <summary>
        /// Kind is the raw trimmed Type rather than the humanised leaf, and both kind and item fall
        /// back to the leaf when blank. For example, scenario 'Plan A', category 'Structural', type
        /// 'column', name 'C1' and id 'col-000123' give 'QUANELIN | Plan A | Structural | column |
        /// C1 | col-0001'. The scenario part is left out when the model or its scenario name is
        /// missing, and the whole name is capped at 180 characters.
        /// </summary>
        private static string BuildObjectName(QuanelinModelDto model, QuanelinElementDto element, string category, string subCategory)
        {
            string itemName = !string.IsNullOrWhiteSpace(element.Name) ? element.Name.Trim() : subCategory;
            string kind = !string.IsNullOrWhiteSpace(element.Type) ? element.Type.Trim() : subCategory;
            string shortId = ShortId(element.Id);

            string scenarioPart = string.Empty;
            if (model != null && !string.IsNullOrWhiteSpace(model.ScenarioName))
                scenarioPart = SanitizeObjectName(model.ScenarioName) + " | ";

            return Truncate("QUANELIN | " + scenarioPart + category + " | " + kind + " | " + itemName + " | " + shortId, 180);
        }

        /// <summary>
        /// For example, 'Services', 'Chiller', colour 130,180,200 and opacity 0.6 give 'QUANELIN -
        /// Services - Chiller - 130-180-200 - A0.6', and opacity 1.0 prints as 'A1'. The invariant
        /// culture keeps the decimal point a dot on every machine, so names and cache keys stay the
        /// same.
        /// </summary>
        private static string BuildMaterialName(string category, string subCategory, Color color, double opacity)
        {
            return Truncate(
                string.Format(
                    CultureInfo.InvariantCulture,
                    "QUANELIN - {0} - {1} - {2}-{3}-{4} - A{5:0.##}",
                    SanitizeSegment(category),
                    SanitizeSegment(subCategory),
                    color.R,
                    color.G,
                    color.B,
                    opacity),
                180);
        }

        /// <summary>
        /// Joins five fields with spaces and lower-cases them with the invariant culture, so
        /// ResolveColor's keyword tests ignore case. Null fields contribute only their separators.
        /// </summary>
        private static string BuildSearchText(QuanelinElementDto element)
        {
            if (element == null)
                return string.Empty;

            return ((element.Type ?? string.Empty) + " " +
                    (element.ProductType ?? string.Empty) + " " +
                    (element.Name ?? string.Empty) + " " +
                    (element.Nature ?? string.Empty) + " " +
                    (element.GeometryType ?? string.Empty)).ToLowerInvariant();
        }

        /// <summary>
        /// Keeps at most the first eight characters, so 'poc-column-01' becomes 'poc-colu'; a blank
        /// id becomes 'no-id'. Ids that share an eight-character prefix therefore share a short id.
        /// </summary>
        private static string ShortId(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
                return "no-id";

            return id.Length <= 8 ? id : id.Substring(0, 8);
        }

        /// <summary>
        /// Only turns line breaks and tabs into spaces; every other character passes through.
        /// </summary>
        private static string SanitizeObjectName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "Unnamed";

            foreach (var c in new[] { '\n', '\r', '\t' })
                value = value.Replace(c, ' ');

            return value.Trim();
        }

        /// <summary>
        /// Replaces separator and path-like characters with underscores, then trims, so 'A/B: C'
        /// becomes 'A_B_ C'. Removing ':' also means no segment can contain the '::' that Rhino
        /// places between parent and child layer names.
        /// </summary>
        private static string SanitizeSegment(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "Elements";

            foreach (var c in new[] { ':', ';', '\\', '/', '\n', '\r', '\t', '|', '<', '>', '"' })
                value = value.Replace(c, '_');

            return value.Trim();
        }

        /// <summary>
        /// Turns identifiers into spaced words that each start with a capital. Underscores and
        /// hyphens become spaces, runs of whitespace collapse to one space, and a space goes before
        /// a capital that follows a lower-case letter or a digit, or that ends an acronym. For
        /// example, 'power_train' gives 'Power Train' and 'HVACUnit' gives 'HVAC Unit'.
        /// </summary>
        private static string HumanizeIdentifier(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "Elements";

            value = value
                .Replace("_", " ")
                .Replace("-", " ");

            var sb = new StringBuilder(value.Length + 8);
            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                if (char.IsWhiteSpace(ch))
                {
                    if (sb.Length > 0 && sb[sb.Length - 1] != ' ')
                        sb.Append(' ');
                    continue;
                }

                // This is the acronym rule: in 'HVACUnit' the 'U' follows the capital 'C' and
                // comes before the lower-case 'n', so the break goes before 'U' and not between
                // the other capitals.
                if (i > 0 && char.IsUpper(ch))
                {
                    char prev = value[i - 1];
                    bool nextLower = (i + 1 < value.Length) && char.IsLower(value[i + 1]);
                    if ((char.IsLower(prev) || char.IsDigit(prev) || (char.IsUpper(prev) && nextLower)) && sb.Length > 0 && sb[sb.Length - 1] != ' ')
                        sb.Append(' ');
                }

                sb.Append(ch);
            }

            // Splitting drops empty pieces. Input made only of separators, such as '__', ends with
            // no parts and returns 'Elements'.
            var parts = sb.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
                return "Elements";

            for (int i = 0; i < parts.Length; i++)
            {
                var part = parts[i];
                // Words with no lower-case letter, such as 'HVAC' or '2', stay as they are. Other
                // words get an upper-case first letter and keep the rest unchanged, so 'cHiller'
                // becomes 'CHiller' and a lone 'x' becomes 'X'.
                if (part.All(ch => !char.IsLetter(ch) || char.IsUpper(ch)))
                {
                    parts[i] = part;
                    continue;
                }

                if (part.Length == 1)
                {
                    parts[i] = part.ToUpperInvariant();
                    continue;
                }

                parts[i] = char.ToUpperInvariant(part[0]) + part.Substring(1);
            }

            return string.Join(" ", parts);
        }

        /// <summary>
        /// Cuts at the limit and adds no marker; null and empty strings come back unchanged.
        /// </summary>
        private static string Truncate(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
                return value;

            return value.Substring(0, maxLength);
        }
    }
}
