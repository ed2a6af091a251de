/*
 * Turns a model JSON document into a QuanelinModelDto. The text is parsed once, and structural
 * elements get canonical geometry, material and relationship placement filled in place from their
 * standard facets. Each element object is then read into a QuanelinElementDto with geometry,
 * dimensions, placement, color and metadata. After that, the relationship array becomes the
 * model's relationship graph, isDecomposedBy and contains links are walked upward to compose world
 * placement frames, a site base frame is derived from the building element, and prototype
 * definitions and their descendants are flagged as excluded. Separate public entry points list
 * building elements that carry a proxy model id, and re-express a loaded model inside a parent
 * frame given either as a frame DTO or as a placed site element.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DalvaLia.Models;

namespace DalvaLia.Services
{
    /// <summary>
    /// The class keeps no fields of its own. Each load works on its own parsed token tree and its
    /// own DTOs, and the nested PlacementFrame and RelationshipPlacement types are private working
    /// types used only while placements are composed.
    /// </summary>
    internal static class QuanelinJsonModelLoader
    {
        /// <summary>
        /// The path is checked before reading, so a blank path raises ArgumentException and a
        /// missing file raises FileNotFoundException rather than an IO error from ReadAllText.
        /// Parse and content errors come from LoadFromJson. The source fields are stamped
        /// afterwards, so SourceKind ends as local-json, replacing the raw-json that LoadFromJson
        /// sets.
        /// </summary>
        public static QuanelinModelDto LoadFromFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("JSON path is empty.", nameof(path));

            if (!File.Exists(path))
                throw new FileNotFoundException("JSON file was not found.", path);

            var model = LoadFromJson(File.ReadAllText(path));
            model.SourcePath = path;
            model.SourceKind = "local-json";
            return model;
        }

        /// <summary>
        /// Runs the synchronous file load on the thread pool. The token is checked before and after
        /// the load but not during it, so a cancel that arrives mid-parse lets the parse finish,
        /// then throws OperationCanceledException and discards the model. A token that is already
        /// canceled when Task.Run is called leaves the task canceled without running the body.
        /// </summary>
        public static Task<QuanelinModelDto> LoadFromFileAsync(string path, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                var result = LoadFromFile(path);
                cancellationToken.ThrowIfCancellationRequested();
                return result;
            }, cancellationToken);
        }

        /// <summary>
        /// Uses the same thread-pool and cancellation pattern as LoadFromFileAsync, for JSON text
        /// already in memory. SourceKind stays raw-json and SourcePath is left unset.
        /// </summary>
        public static Task<QuanelinModelDto> LoadFromJsonAsync(string json, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                var result = LoadFromJson(json);
                cancellationToken.ThrowIfCancellationRequested();
                return result;
            }, cancellationToken);
        }

        /// <summary>
        /// Whitespace-only text is rejected up front, and malformed JSON surfaces as the exception
        /// JToken.Parse throws. A returned model always holds at least one element; otherwise
        /// InvalidOperationException is raised.
        /// </summary>
        public static QuanelinModelDto LoadFromJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                throw new ArgumentException("JSON content is empty.", nameof(json));

            var root = JToken.Parse(json);
            // This mutates the parsed tree in place before anything is read. The readers below
            // then see geometry, material and placement copied from the standard facets as if they
            // had been written in canonical form.
            NormalizeCanonicalCompatibilityFields(root);

            // Each header field takes the first non-blank value among its paths, so a top-level
            // projectId wins over data.projectId, which wins over project.id. ModelId also accepts
            // a bare top-level id.
            var model = new QuanelinModelDto
            {
                ProjectId = ReadString(root, "projectId", "data.projectId", "project.id", "data.project.id"),
                ProjectName = ReadString(root, "projectName", "data.projectName", "project.name", "data.project.name"),
                ScenarioId = ReadString(root, "scenarioId", "data.scenarioId", "scenario.id", "data.scenario.id"),
                ScenarioName = ReadString(root, "scenarioName", "data.scenarioName", "scenario.name", "data.scenario.name"),
                ModelId = ReadString(root, "modelId", "data.modelId", "id", "model.id", "data.model.id"),
                SourceKind = "raw-json"
            };

            // Uses the same lookup as the normalization pass, so it lands on the same array that
            // was just mutated.
            var elementsArray = FindElementsArray(root);
            if (elementsArray == null)
                throw new InvalidOperationException("Could not find an elements array in the selected QUANELIN/CUBS JSON.");

            // Entries that are not JSON objects, such as strings or nested arrays, are skipped
            // silently.
            foreach (var elementToken in elementsArray.OfType<JObject>())
            {
                var element = ReadElement(elementToken);
                if (element != null)
                    model.Elements.Add(element);
            }

            // An elements array that is empty, or that holds only non-object entries, ends the
            // load here.
            if (model.Elements.Count == 0)
                throw new InvalidOperationException("The selected JSON contained an elements array, but no readable elements were found.");

            // Order matters from here. The relationship graph is filled before
            // EnsureLookupIndexes, chain placements are composed before the site base frame, and
            // prototype exclusion runs last because its parent walk goes through
            // model.TryFindParentRelationship over the relationships read here.
            ReadRelationshipGraph(root, model);
            model.EnsureLookupIndexes();
            ApplyRelationshipPlacements(root, model);
            ComputeScenarioBasePlacement(root, model);
            ApplyPrototypeExclusions(root, model);
            // The summary is only logged; any failure inside it is swallowed, so it cannot fail a
            // load that has already succeeded.
            LogModelMappingSummary(model);
            return model;
        }

        /// <summary>
        /// The lookup order is: the root itself when it is an array, then elements, model.elements
        /// and data.elements, and finally a recursive search for every property named elements at
        /// any depth, keeping the longest array. Example: with payload.a.elements holding 40 items
        /// and payload.b.elements holding 3, the 40-item array is chosen. On a tie the first array
        /// in document order wins, because OrderByDescending is a stable sort. Null is returned
        /// when nothing matches.
        /// </summary>
        private static JArray FindElementsArray(JToken root)
        {
            if (root == null) return null;

            if (root.Type == JTokenType.Array)
                return (JArray)root;

            var direct = root["elements"] as JArray;
            if (direct != null) return direct;

            direct = root["model"]?["elements"] as JArray;
            if (direct != null) return direct;

            direct = root["data"]?["elements"] as JArray;
            if (direct != null) return direct;

            return root.SelectTokens("$..elements").OfType<JArray>().OrderByDescending(a => a.Count).FirstOrDefault();
        }

        /// <summary>
        /// Mirrors FindElementsArray for the relationships list, including the longest-array
        /// recursive fallback. Null means the model has no relationships, and every caller in this
        /// class treats that as nothing to do.
        /// </summary>
        private static JArray FindRelationshipsArray(JToken root)
        {
            if (root == null) return null;

            // A bare top-level array is the elements list itself, with no relationships beside it.
            if (root.Type == JTokenType.Array)
                return null;

            var direct = root["relationships"] as JArray;
            if (direct != null) return direct;

            direct = root["model"]?["relationships"] as JArray;
            if (direct != null) return direct;

            direct = root["data"]?["relationships"] as JArray;
            if (direct != null) return direct;

            return root.SelectTokens("$..relationships").OfType<JArray>().OrderByDescending(a => a.Count).FirstOrDefault();
        }

        /// <summary>
        /// Fills in missing canonical geometry, material and relationship placement data from the
        /// standard source facets. Existing canonical geometry, material and placement data always wins.
        /// </summary>
        private static void NormalizeCanonicalCompatibilityFields(JToken root)
        {
            // Only elements whose nature is structural, or whose normalized type is one of the
            // listed structural kinds, are touched. Every other element keeps its JSON exactly as
            // received.
            var elements = FindElementsArray(root);
            if (elements != null)
            {
                foreach (var element in elements.OfType<JObject>())
                {
                    var nature = ReadString(element, "nature", "classification.nature") ?? string.Empty;
                    var type = ReadString(element, "type", "elementType", "category", "classification.type") ?? string.Empty;
                    if (!IsStructuralCompatibilityCandidate(nature, type)) continue;

                    // When geometry is missing entirely, it receives a deep copy of the facet
                    // geometry. An existing geometry object only gains the properties it lacks,
                    // recursively. Example: geometry { primary: null } with facet geometry {
                    // primary: {...}, display: {...} } ends with both primary and display copied
                    // from the facet.
                    var sourceGeometry = element["facets"]?["std.geom:Geometry"] as JObject;
                    if (sourceGeometry != null)
                    {
                        var canonicalGeometry = element["geometry"] as JObject;
                        if (canonicalGeometry == null)
                            element["geometry"] = sourceGeometry.DeepClone();
                        else
                            MergeMissingProperties(canonicalGeometry, sourceGeometry);
                    }

                    // The source material is copied into dynamicFacets.material, which is where
                    // ReadElement's productType, pileLength and diameter paths look. When
                    // dynamicFacets.material is missing or is not an object, it is replaced by a
                    // copy of the source. When it is an object, a source object fills only its
                    // missing properties, and a non-object source changes nothing.
                    var sourceStructuralMaterial = element["facets"]?["se.mat:StructuralMaterial"]?["material"];
                    if (sourceStructuralMaterial != null)
                    {
                        // dynamicFacets is created on demand, and an existing non-object value is
                        // replaced. After this step, a structural element with a source material
                        // always has a dynamicFacets object.
                        var dynamicFacets = element["dynamicFacets"] as JObject;
                        if (dynamicFacets == null)
                        {
                            dynamicFacets = new JObject();
                            element["dynamicFacets"] = dynamicFacets;
                        }

                        var targetMaterial = dynamicFacets["material"] as JObject;
                        var sourceMaterialObject = sourceStructuralMaterial as JObject;
                        if (targetMaterial == null)
                            dynamicFacets["material"] = sourceStructuralMaterial.DeepClone();
                        else if (sourceMaterialObject != null)
                            MergeMissingProperties(targetMaterial, sourceMaterialObject);
                    }
                }
            }

            // Relationships are handled whatever their type. A placement already readable under
            // dynamicFacets.placement is kept. Otherwise, one found under facets
            // std.geom:Placement is wrapped as { type: plane3d, value: ... }, so later reads of
            // dynamicFacets.placement unwrap it through the value branch of TryGetPlacementValue.
            var relationships = FindRelationshipsArray(root);
            if (relationships == null) return;

            foreach (var relationship in relationships.OfType<JObject>())
            {
                var dynamicFacets = relationship["dynamicFacets"] as JObject;
                if (TryGetPlacementValue(dynamicFacets?["placement"]) != null)
                    continue;

                var sourcePlacementFacet = TryGetPlacementValue(
                    relationship["facets"]?["std.geom:Placement"]);
                if (sourcePlacementFacet == null)
                    continue;

                // Same on-demand creation as for elements; an existing non-object dynamicFacets is
                // replaced by a new object.
                if (dynamicFacets == null)
                {
                    dynamicFacets = new JObject();
                    relationship["dynamicFacets"] = dynamicFacets;
                }

                dynamicFacets["placement"] = new JObject
                {
                    ["type"] = "plane3d",
                    ["value"] = sourcePlacementFacet.DeepClone()
                };
            }
        }

        /// <summary>
        /// nature is compared case-insensitively as it stands. type is first reduced to lower-case
        /// letters and digits, so Pile Cap, pile_cap and PILECAP all match pilecap. A blank nature
        /// and blank type match nothing.
        /// </summary>
        private static bool IsStructuralCompatibilityCandidate(string nature, string type)
        {
            if (string.Equals(nature, "structural", StringComparison.OrdinalIgnoreCase))
                return true;

            var normalized = NormalizeCompatibilityToken(type);
            return normalized == "column" || normalized == "beam" || normalized == "joist" ||
                   normalized == "slab" || normalized == "wall" || normalized == "pile" ||
                   normalized == "pilecap" || normalized == "foundation";
        }

        /// <summary>
        /// Drops every character that is not a letter or digit and lower-cases the rest with
        /// invariant rules. Example: "Pile-Cap 2" becomes "pilecap2". Blank input gives an empty
        /// string.
        /// </summary>
        private static string NormalizeCompatibilityToken(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            return new string(value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        }

        /// <summary>
        /// Fills target only where a property is absent or JSON null, and copies the default
        /// deeply. When both sides hold objects under the same name, the merge recurses; any other
        /// existing value, arrays included, is kept untouched. Example: target { a: 1, b: { c: null
        /// } } with defaults { a: 2, b: { c: 3, d: 4 }, e: 5 } becomes { a: 1, b: { c: 3, d: 4 },
        /// e: 5 }.
        /// </summary>
        private static void MergeMissingProperties(JObject target, JObject defaults)
        {
            if (target == null || defaults == null) return;

            foreach (var property in defaults.Properties())
            {
                var existing = target[property.Name];
                if (existing == null || existing.Type == JTokenType.Null)
                {
                    target[property.Name] = property.Value.DeepClone();
                    continue;
                }

                var existingObject = existing as JObject;
                var defaultObject = property.Value as JObject;
                if (existingObject != null && defaultObject != null)
                    MergeMissingProperties(existingObject, defaultObject);
            }
        }

        /// <summary>
        /// Returns the innermost object that has an origin object and at least one axis object, or
        /// null. The checks run in a fixed order: a nested placement property is unwrapped first,
        /// then the object itself is tested, then a value property is tested and unwrapped.
        /// Example: { type: plane3d, value: { origin: {...}, zAxis: {...} } } fails the direct test
        /// and returns the inner value object. Non-object tokens such as arrays or strings give
        /// null.
        /// </summary>
        private static JObject TryGetPlacementValue(JToken placementToken)
        {
            if (placementToken == null || placementToken.Type == JTokenType.Null)
                return null;

            var placementObject = placementToken as JObject;
            if (placementObject == null)
                return null;

            // Accept raw plane3d, DTO-style plane3d { "placement": { "origin": ... } },
            // and dynamicFacet style { "value": { "origin": ... } }.
            var nested = placementObject["placement"];
            if (nested != null)
            {
                var value = TryGetPlacementValue(nested);
                if (value != null)
                    return value;
            }

            if (LooksLikePlacementValue(placementObject))
                return placementObject;

            var facetValue = placementObject["value"] as JObject;
            if (facetValue != null)
            {
                if (LooksLikePlacementValue(facetValue))
                    return facetValue;

                // This recursion covers a value that itself wraps placement or value one more
                // level down. Each step descends into a child property, so the recursion ends at
                // the leaves of the token tree.
                var innerValue = TryGetPlacementValue(facetValue);
                if (innerValue != null)
                    return innerValue;
            }

            return null;
        }

        /// <summary>
        /// An origin alone is not enough; at least one axis object must be present. Axes that are
        /// missing are defaulted later by ReadVectorObject to the unit axes.
        /// </summary>
        private static bool LooksLikePlacementValue(JObject obj)
        {
            if (obj == null) return false;
            return obj["origin"] is JObject && (obj["xAxis"] is JObject || obj["yAxis"] is JObject || obj["zAxis"] is JObject);
        }

        /// <summary>
        /// Builds one element DTO from its JSON object. Geometry is read first, because the
        /// swept-disk reader can seed Length and Diameter, which the dimension chains below use
        /// only as their last fallback. Placement is read before Position, so a placement origin
        /// wins over loose position fields. The mapper configuration is applied last, after all
        /// standard values and metadata are in place.
        /// </summary>
        private static QuanelinElementDto ReadElement(JObject obj)
        {
            var type = ReadString(obj, "type", "elementType", "category", "classification.type");

            var primary = obj["geometry"]?["primary"] as JObject;
            var display = obj["geometry"]?["display"] as JObject;

            // Columns without geometry.primary fall back to the primary/display geometry
            // carried in facets["std.geom:Geometry"].
            bool sourceGeometryUsed = false;
            // The column fallback compares type as-is, ignoring case, unlike the normalized
            // comparison in the compatibility pass. It triggers only when the facet geometry has a
            // primary object. display then comes from the same facet, even when the facet has
            // none.
            if (primary == null && string.Equals(type, "column", StringComparison.OrdinalIgnoreCase))
            {
                var sourceFacetsGeometry = obj["facets"]?["std.geom:Geometry"] as JObject;
                var sourcePrimary = sourceFacetsGeometry?["primary"] as JObject;
                if (sourcePrimary != null)
                {
                    primary = sourcePrimary;
                    display = sourceFacetsGeometry?["display"] as JObject;
                    sourceGeometryUsed = true;
                }
            }

            // Each field takes the first non-blank path. An element without id, uuid or elementId
            // gets a fresh 32-hex-digit GUID, so its id differs on every load. GeometryType
            // prefers the explicit fields over primary.type, which matters when primary came from
            // the facet fallback and geometry.primary.type is absent. An occurrence property
            // counts as occurrence data when present and not null, even if it is an empty object.
            var element = new QuanelinElementDto
            {
                Id = ReadString(obj, "id", "uuid", "elementId") ?? Guid.NewGuid().ToString("N"),
                Name = ReadString(obj, "name", "label", "displayName"),
                Type = type,
                Nature = ReadString(obj, "nature", "classification.nature"),
                ProductType = ReadString(obj, "productType", "product.type", "dynamicFacets.productType.value", "dynamicFacets.material.value.productType", "dynamicFacets.properties.productType"),
                ParentId = ReadString(obj, "parentId", "parent.id", "containerId"),
                BuildingId = ReadString(obj, "buildingId", "building.id", "dynamicFacets.buildingId.value"),
                BuildingName = ReadString(obj, "buildingName", "building.name", "dynamicFacets.buildingName.value"),
                StoreyId = ReadString(obj, "storeyId", "storey.id", "levelId", "level.name"),
                ConfigId = ReadString(obj, "configId", "configurationId"),
                Hash = ReadString(obj, "hash"),
                MapperConfigVersion = ReadString(obj, "mapperConfigVersion", "dynamicFacets.mapperConfigVersion.value"),
                GeometryType = ReadString(obj, "geometry.primary.type", "geometry.type", "geometryType", "shape.type") ?? (primary == null ? null : ReadString(primary, "type")),
                DisplayGeometryType = ReadString(obj, "geometry.display.type") ?? (display == null ? null : ReadString(display, "type")),
                PrimaryGeometryJson = primary == null ? null : (JObject)primary.DeepClone(),
                DisplayGeometryJson = display == null ? null : (JObject)display.DeepClone(),
                HasOccurrenceData = obj["occurrence"] != null && obj["occurrence"].Type != JTokenType.Null && obj["occurrence"].Type != JTokenType.Undefined,
                OccurrencePrototypeObjectRefId = ReadString(obj,
                    "occurrence.prototypeObjectRefId",
                    "occurrence.prototypeObjectRefID",
                    "occurrence.prototypeRefId"),
                OccurrenceRootRefId = ReadString(obj,
                    "occurrence.occurrenceRootRefId",
                    "occurrence.occurrenceRootRefID"),
                FacetsJson = CompactJson(obj["facets"]),
                DynamicFacetsJson = CompactJson(obj["dynamicFacets"]),
                SourceJson = obj.ToString(Formatting.None),
                IsPrototypeDefinition = HasDirectPrototypeKey(obj)
            };

            // This must run before the dimension chains, because it sets ExtrusionDepth, color,
            // the hidden flag and the swept-disk values that the steps below read.
            ReadGeometryPrimary(obj, primary, element);
            if (sourceGeometryUsed)
                AddMetadata(element, "quanelin:geometrySource", "facets.std.geom:Geometry.column-primary");

            // ReadPlacement already copies the placement origin into Position, and the else branch
            // repeats that assignment. Only elements with no readable placement fall back to loose
            // position fields.
            ReadPlacement(obj, element);
            if (!element.HasPlacement)
                element.Position = ReadPosition(obj);
            else
                element.Position = element.PlacementOrigin;

            element.RotationZRadians = ReadRotationZRadians(obj);
            // Example of the chains below: width 0, dimensions.width absent and
            // dynamicFacets.width.value 0.3 gives Width 0.3, because zero and negative values are
            // skipped. When nothing is positive, the current property value is the last candidate,
            // and FirstPositive returns 0 if even that is not positive.
            element.Width = FirstPositive(
                ReadDouble(obj, "width"),
                ReadDouble(obj, "dimensions.width"),
                ReadDouble(obj, "dynamicFacets.width.value"),
                ReadDouble(obj, "dynamicFacets.dimension.panelWidth"),
                ReadDouble(obj, "dynamicFacets.dimension.panelWidth.value"),
                ReadDouble(obj, "dynamicFacets.dimension.width"),
                ReadDouble(obj, "dynamicFacets.dimension.width.value"),
                ReadDouble(obj, "geometry.linearSectionProfile.value.x"),
                ReadDouble(obj, "geometry.linearSectionProfile.x"),
                ReadDouble(obj, "parameters.width"),
                ReadDouble(obj, "w"),
                element.Width);
            element.Depth = FirstPositive(
                ReadDouble(obj, "depth"),
                ReadDouble(obj, "dimensions.depth"),
                ReadDouble(obj, "dynamicFacets.depth.value"),
                ReadDouble(obj, "dynamicFacets.dimension.depth"),
                ReadDouble(obj, "dynamicFacets.dimension.depth.value"),
                ReadDouble(obj, "geometry.linearSectionProfile.value.y"),
                ReadDouble(obj, "geometry.linearSectionProfile.y"),
                ReadDouble(obj, "parameters.depth"),
                ReadDouble(obj, "d"),
                element.Depth);
            element.Height = FirstPositive(
                ReadDouble(obj, "height"),
                ReadDouble(obj, "dimensions.height"),
                ReadDouble(obj, "dynamicFacets.height.value"),
                ReadDouble(obj, "dynamicFacets.dimension.thickness"),
                ReadDouble(obj, "dynamicFacets.dimension.thickness.value"),
                ReadDouble(obj, "dynamicFacets.dimension.height"),
                ReadDouble(obj, "dynamicFacets.dimension.height.value"),
                ReadDouble(obj, "parameters.height"),
                ReadDouble(obj, "h"),
                element.Height);
            element.Length = FirstPositive(
                ReadDouble(obj, "length"),
                ReadDouble(obj, "dimensions.length"),
                ReadDouble(obj, "dynamicFacets.length.value"),
                ReadDouble(obj, "dynamicFacets.dimension.panelLength"),
                ReadDouble(obj, "dynamicFacets.dimension.panelLength.value"),
                ReadDouble(obj, "dynamicFacets.dimension.length"),
                ReadDouble(obj, "dynamicFacets.dimension.length.value"),
                ReadDouble(obj, "dynamicFacets.material.value.pileLength.value"),
                ReadDouble(obj, "dynamicFacets.material.value.pileLength"),
                ReadStandardStructuralMaterialMeasure(obj, "pileLength"),
                ReadDouble(obj, "dynamicFacets.pileLength.value"),
                ReadDouble(obj, "parameters.length"),
                ReadDouble(obj, "l"),
                element.Length);
            element.Thickness = FirstPositive(
                ReadDouble(obj, "thickness"),
                ReadDouble(obj, "dimensions.thickness"),
                ReadDouble(obj, "dynamicFacets.thickness.value"),
                ReadDouble(obj, "dynamicFacets.dimension.thickness"),
                ReadDouble(obj, "dynamicFacets.dimension.thickness.value"),
                ReadDouble(obj, "parameters.thickness"),
                element.Thickness);
            element.Diameter = FirstPositive(
                ReadDouble(obj, "diameter"),
                ReadDouble(obj, "dimensions.diameter"),
                ReadDouble(obj, "dynamicFacets.diameter.value"),
                ReadDouble(obj, "dynamicFacets.dimension.diameter"),
                ReadDouble(obj, "dynamicFacets.dimension.diameter.value"),
                ReadDouble(obj, "dynamicFacets.material.value.diameter.value"),
                ReadDouble(obj, "dynamicFacets.material.value.diameter"),
                ReadStandardStructuralMaterialMeasure(obj, "diameter"),
                ReadDouble(obj, "parameters.diameter"),
                element.Diameter);

            // A column with no usable height takes the magnitude of its extrusion depth. Example:
            // depth -3.2 with height 0 gives Height 3.2. The 0.001 comparisons treat tiny values
            // as missing.
            if (string.Equals(element.Type, "column", StringComparison.OrdinalIgnoreCase) && element.Height <= 0.001 && Math.Abs(element.ExtrusionDepth) > 0.001)
                element.Height = Math.Abs(element.ExtrusionDepth);

            // Beams and joists get the same treatment for Length, with the same thresholds, so an
            // extruded profile of depth 6 with no length field gets Length 6.
            if (string.Equals(element.Type, "beam", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(element.Type, "joist", StringComparison.OrdinalIgnoreCase))
            {
                if (element.Length <= 0.001 && Math.Abs(element.ExtrusionDepth) > 0.001)
                    element.Length = Math.Abs(element.ExtrusionDepth);
            }

            // A color read from the primary geometry in ReadGeometryPrimary wins. The
            // element-level color paths are read only when none was found there.
            if (!element.Color.HasValue)
                element.Color = ReadColor(obj);

            // Standard metadata is written after all values are final, so the diameter and
            // extrusion entries reflect derived values. ApplyMapping then sees a fully populated
            // element.
            AddStandardMetadata(element);
            QuanelinMapperConfigService.ApplyMapping(obj, element);
            return element;
        }

        /// <summary>
        /// Null, JSON null and undefined give null rather than the text null, so absent facets stay
        /// absent in the DTO.
        /// </summary>
        private static string CompactJson(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
                return null;

            return token.ToString(Formatting.None);
        }

        /// <summary>
        /// AddMetadata skips blank values, so a key appears only when the element has that value.
        /// Numbers are written with invariant culture and only when positive. Example: a diameter
        /// of 0.25 is stored as "0.25" under any machine locale, while a negative extrusion depth
        /// leaves no entry.
        /// </summary>
        private static void AddStandardMetadata(QuanelinElementDto element)
        {
            AddMetadata(element, "quanelin:id", element.Id);
            AddMetadata(element, "quanelin:name", element.Name);
            AddMetadata(element, "quanelin:type", element.Type);
            AddMetadata(element, "quanelin:nature", element.Nature);
            AddMetadata(element, "quanelin:productType", element.ProductType);
            AddMetadata(element, "quanelin:parentId", element.ParentId);
            AddMetadata(element, "quanelin:buildingId", element.BuildingId);
            AddMetadata(element, "quanelin:buildingName", element.BuildingName);
            AddMetadata(element, "quanelin:storeyId", element.StoreyId);
            AddMetadata(element, "quanelin:configId", element.ConfigId);
            AddMetadata(element, "quanelin:hash", element.Hash);
            AddMetadata(element, "quanelin:geometryType", element.GeometryType);
            AddMetadata(element, "quanelin:mapperConfigVersion", element.MapperConfigVersion);
            AddMetadata(element, "quanelin:diameter", element.Diameter > 0 ? element.Diameter.ToString(CultureInfo.InvariantCulture) : null);
            AddMetadata(element, "quanelin:extrusionDepth", element.ExtrusionDepth > 0 ? element.ExtrusionDepth.ToString(CultureInfo.InvariantCulture) : null);
        }

        /// <summary>
        /// The hidden flag is read even without primary geometry and defaults to false. Dispatch is
        /// on the lower-cased GeometryType, so extrusion2d, facetedBrep, polyline2d and sweptDisk
        /// match in any casing. Any other type keeps only opacity and color.
        /// </summary>
        private static void ReadGeometryPrimary(JObject obj, JObject primary, QuanelinElementDto element)
        {
            element.IsHidden = ReadBool(obj, "dynamicFacets.isHidden") ?? false;

            if (primary == null) return;

            // Opacity defaults to 1 when style.value.opacity is missing or not numeric. Color is
            // overwritten with whatever primary carries, possibly null, so ReadElement's later
            // element-level color read still runs when primary has none.
            element.SourceOpacity = ReadDouble(primary, "style.value.opacity") ?? 1.0;
            element.Color = ReadColor(primary);

            var geometryType = (element.GeometryType ?? string.Empty).ToLowerInvariant();
            var value = primary["value"];

            if (geometryType == "extrusion2d")
            {
                var extrusion = value as JObject;
                if (extrusion == null) return;

                // Depth defaults to 0 when missing. The profile is optional, so an extrusion with
                // a depth but no profile keeps its depth and gets no loops.
                element.ExtrusionDepth = ToDouble(extrusion["depth"]) ?? 0;
                var profile = extrusion["profile"] as JObject;
                if (profile == null) return;

                // The outer loop is kept whatever its point count. Inner loops with fewer than
                // three points are dropped, since they cannot bound an area.
                element.ProfileOuterLoop.AddRange(ReadPointLoop(profile["outerLoop"]));
                var innerLoops = profile["innerLoops"] as JArray;
                if (innerLoops != null)
                {
                    foreach (var loopToken in innerLoops)
                    {
                        var loop = ReadPointLoop(loopToken).ToList();
                        if (loop.Count >= 3)
                            element.ProfileInnerLoops.Add(loop);
                    }
                }

                return;
            }

            if (geometryType == "facetedbrep")
            {
                ReadFacetedBrep(value as JObject, element);
                return;
            }

            if (geometryType == "polyline2d")
            {
                // ExtrusionDepth is forced to 0, so the column and beam fallbacks in ReadElement,
                // which need a depth above 0.001, never derive a size from a polyline.
                element.ProfileOuterLoop.AddRange(ReadPointLoop(value));
                element.ExtrusionDepth = 0;
                return;
            }

            if (geometryType == "sweptdisk")
            {
                ReadSweptDisk(value as JObject, element);
                return;
            }
        }

        /// <summary>
        /// Only the first two directrix points are used, as a straight segment. Each endpoint is
        /// looked up under several layouts, and the first non-null match wins; a missing endpoint
        /// reads as the origin. Nothing is recorded when the radius is not positive, or when the
        /// two points are closer than about 0.0003, that is, when the squared distance is at most
        /// 1e-7.
        /// </summary>
        private static void ReadSweptDisk(JObject value, QuanelinElementDto element)
        {
            if (value == null || element == null)
                return;

            var start = value.SelectToken("directrix.value[0]")
                ?? value.SelectToken("directrix[0]")
                ?? value.SelectToken("path.value[0]")
                ?? value.SelectToken("path[0]")
                ?? value.SelectToken("startPoint")
                ?? value.SelectToken("start");
            var end = value.SelectToken("directrix.value[1]")
                ?? value.SelectToken("directrix[1]")
                ?? value.SelectToken("path.value[1]")
                ?? value.SelectToken("path[1]")
                ?? value.SelectToken("endPoint")
                ?? value.SelectToken("end");
            var radius = ReadDouble(value, "radius", "value.radius") ?? 0.0;
            if (radius <= 0.0)
                return;

            var p0 = ReadVectorObject(start, 0, 0, 0);
            var p1 = ReadVectorObject(end, 0, 0, 0);
            var dx = p1.X - p0.X;
            var dy = p1.Y - p0.Y;
            var dz = p1.Z - p0.Z;
            if ((dx * dx) + (dy * dy) + (dz * dz) <= 1.0e-7)
                return;

            element.HasSweptDisk = true;
            element.SweptDiskStart = p0;
            element.SweptDiskEnd = p1;
            element.SweptDiskRadius = radius;
            // Diameter and Length are filled only when still unset. Example: radius 0.15 from
            // (0,0,0) to (0,0,3) gives Diameter 0.3 and Length 3. Explicit dimension fields read
            // afterwards in ReadElement still take priority, because these values are passed to
            // FirstPositive as the last candidate.
            if (element.Diameter <= 0.0)
                element.Diameter = radius * 2.0;
            var length = Math.Sqrt((dx * dx) + (dy * dy) + (dz * dz));
            if (element.Length <= 0.0)
                element.Length = length;
        }

        /// <summary>
        /// Each face contributes only its outer loop. Non-object face entries and faces whose loop
        /// has fewer than three points are skipped, so FacetedBrepFaces can be shorter than the
        /// faces array.
        /// </summary>
        private static void ReadFacetedBrep(JObject value, QuanelinElementDto element)
        {
            if (value == null) return;

            var faces = value["faces"] as JArray;
            if (faces == null) return;

            foreach (var faceToken in faces.OfType<JObject>())
            {
                var face = ReadPointLoop(faceToken["outerLoop"]).ToList();
                if (face.Count >= 3)
                    element.FacetedBrepFaces.Add(face);
            }
        }

        /// <summary>
        /// Rebuilds model.Relationships from scratch; clearing first keeps a second call from
        /// duplicating entries. Any relationship type is kept, but entries missing type, sourceId
        /// or targetId are dropped. Placement lookups check dynamicFacets.placement before facets
        /// std.geom:Placement, matching the normalization pass.
        /// </summary>
        private static void ReadRelationshipGraph(JToken root, QuanelinModelDto model)
        {
            if (model == null) return;

            model.Relationships.Clear();

            var relationships = FindRelationshipsArray(root);
            if (relationships == null) return;

            foreach (var obj in relationships.OfType<JObject>())
            {
                var type = ReadString(obj, "type");
                var sourceId = ReadString(obj, "sourceId");
                var targetId = ReadString(obj, "targetId");
                if (string.IsNullOrWhiteSpace(type) || string.IsNullOrWhiteSpace(sourceId) || string.IsNullOrWhiteSpace(targetId))
                    continue;

                QuanelinPlacementFrameDto placement = null;

                // Relationship placements may be wrapped as dynamicFacets.placement or carried as
                // facets.std.geom:Placement. Accept both.
                var placementRoot = TryGetPlacementValue(obj["dynamicFacets"]?["placement"]) ??
                                    TryGetPlacementValue(obj["facets"]?["std.geom:Placement"]);

                if (placementRoot != null)
                {
                    // A missing origin defaults to zero and missing axes to the unit axes, so a
                    // placement with only origin and zAxis still yields a full frame.
                    placement = new QuanelinPlacementFrameDto
                    {
                        Origin = ReadVectorObject(placementRoot["origin"], 0, 0, 0),
                        XAxis = ReadVectorObject(placementRoot["xAxis"], 1, 0, 0),
                        YAxis = ReadVectorObject(placementRoot["yAxis"], 0, 1, 0),
                        ZAxis = ReadVectorObject(placementRoot["zAxis"], 0, 0, 1)
                    };
                }

                model.Relationships.Add(new QuanelinRelationshipDto
                {
                    Id = ReadString(obj, "id"),
                    Type = type,
                    SourceId = sourceId,
                    TargetId = targetId,
                    Placement = placement
                });
            }
        }

        /// <summary>
        /// Composes world placements from the hierarchy. Only isDecomposedBy and contains
        /// relationships are indexed, keyed by targetId, so each child looks up the links that
        /// point at it and reads its parent from sourceId. For every element, the parent chain
        /// frame is resolved, stored as the hierarchy placement and used for the family placement.
        /// When any frame along the chain carried a placement, that chain frame is also composed
        /// with the element's own local placement to replace its Placement fields.
        /// </summary>
        private static void ApplyRelationshipPlacements(JToken root, QuanelinModelDto model)
        {
            var relationships = FindRelationshipsArray(root);
            if (relationships == null || model == null || model.Elements.Count == 0)
                return;

            // For duplicate ids, compared case-insensitively, the first element wins. This lookup
            // is used only by the family placement walk.
            var elementsById = model.Elements
                .Where(e => !string.IsNullOrWhiteSpace(e.Id))
                .GroupBy(e => e.Id, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // Relationships without a targetId are dropped. The Placement kept here is the raw
            // JSON object, which is turned into a frame only when a chain is resolved.
            var relationshipPlacements = relationships
                .OfType<JObject>()
                .Where(r => IsPlacementHierarchyRelationship(ReadString(r, "type")))
                .Select(r =>
                {
                    var rel = new RelationshipPlacement
                    {
                        Id = ReadString(r, "id"),
                        Type = ReadString(r, "type"),
                        SourceId = ReadString(r, "sourceId"),
                        TargetId = ReadString(r, "targetId")
                    };

                    rel.Placement = TryGetPlacementValue(r["dynamicFacets"]?["placement"]) ??
                                    TryGetPlacementValue(r["facets"]?["std.geom:Placement"]);
                    return rel;
                })
                .Where(r => !string.IsNullOrWhiteSpace(r.TargetId))
                .GroupBy(r => r.TargetId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

            // frames memoizes resolved chain frames across all elements, so shared ancestors are
            // composed once. The active set is fresh for each element and only guards against
            // cycles.
            var frames = new Dictionary<string, PlacementFrame>(StringComparer.OrdinalIgnoreCase);
            var applied = 0;
            var inheritedFromParentTransform = 0;

            foreach (var element in model.Elements)
            {
                if (element == null || string.IsNullOrWhiteSpace(element.Id))
                    continue;

                // Metadata is written even when no frame ends up applied. ParentId is taken from
                // the relationship only when the element had none of its own. quanelin:parentId is
                // written again here because ParentId may have just changed.
                var preferredRelationship = GetPreferredRelationship(relationshipPlacements, element.Id);
                if (preferredRelationship != null)
                {
                    if (!string.IsNullOrWhiteSpace(preferredRelationship.SourceId) && string.IsNullOrWhiteSpace(element.ParentId))
                        element.ParentId = preferredRelationship.SourceId;

                    AddMetadata(element, "quanelin:relationshipSourceId", preferredRelationship.SourceId);
                    AddMetadata(element, "quanelin:parentId", element.ParentId);
                    AddMetadata(element, "quanelin:relationshipId", preferredRelationship.Id);
                    AddMetadata(element, "quanelin:relationshipType", preferredRelationship.Type);
                }

                var targetFrame = ResolveRelationshipFrame(element.Id, relationshipPlacements, frames, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                if (targetFrame != null)
                {
                    // The hierarchy frame is stored even when HasValue is false; in that case
                    // every link on the chain lacked a placement, so the frame is the identity.
                    ApplyHierarchyPlacementFrame(targetFrame, element);
                    ApplyRevitFamilyPlacementFrame(element, targetFrame, elementsById, relationshipPlacements, frames);

                    if (targetFrame.HasValue)
                    {
                        // Example: a chain frame with origin (100,0,3) and unit axes, composed
                        // with a local origin (1,2,0), gives PlacementOrigin (101,2,3). An element
                        // without its own placement lands on the chain origin with the chain axes.
                        var localPlacement = element.HasPlacement ? PlacementFrame.FromElement(element) : PlacementFrame.Identity;
                        ApplyPlacementFrame(PlacementFrame.Compose(targetFrame, localPlacement), element);
                        applied++;

                        // Elements whose own relationship carries no transform inherit it from their parents.
                        if (preferredRelationship == null || preferredRelationship.Placement == null)
                            inheritedFromParentTransform++;
                    }
                }
            }

            if (applied > 0)
            {
                // These link counts cover every indexed hierarchy relationship, not only those
                // that produced a transform.
                var decomposedByLinks = relationshipPlacements.SelectMany(v => v.Value).Count(r => string.Equals(r.Type, "isDecomposedBy", StringComparison.OrdinalIgnoreCase));
                var containsLinks = relationshipPlacements.SelectMany(v => v.Value).Count(r => string.Equals(r.Type, "contains", StringComparison.OrdinalIgnoreCase));
                QuanelinLogger.Info("Applied " + applied.ToString() + " QUANELIN composite relationship placement transform(s) from model relationships" +
                    (inheritedFromParentTransform > 0 ? " (including " + inheritedFromParentTransform.ToString() + " inherited parent transform(s))" : string.Empty) +
                    "; hierarchyLinks=isDecomposedBy:" + decomposedByLinks.ToString() + ", contains:" + containsLinks.ToString() + ".");
            }
        }

        /// <summary>
        /// The flags are reset before evaluation, so running this again on the same model
        /// recomputes exclusions instead of accumulating them. Excluded elements stay in
        /// model.Elements; only the flags and metadata mark them. The log output reports totals and
        /// at most ten excluded apartmentConfiguration elements.
        /// </summary>
        private static void ApplyPrototypeExclusions(JToken root, QuanelinModelDto model)
        {
            if (model == null || model.Elements.Count == 0)
                return;

            model.EnsureLookupIndexes();

            int matched = 0;
            foreach (var element in model.Elements)
            {
                if (element == null)
                    continue;

                element.IsPrototypeExcluded = false;
                element.PrototypeExclusionReason = null;
                element.PrototypeDefinitionRootId = null;

                string reason;
                string ownerId;
                if (ShouldExcludePrototypeLikeRevit(model, element, out reason, out ownerId))
                {
                    element.IsPrototypeExcluded = true;
                    element.PrototypeExclusionReason = reason;
                    element.PrototypeDefinitionRootId = ownerId;
                    AddMetadata(element, "quanelin:prototypeExcluded", "true");
                    AddMetadata(element, "quanelin:prototypeExclusionReason", reason);
                    AddMetadata(element, "quanelin:prototypeDefinitionRootId", ownerId);
                    matched++;
                }
            }
            var apartmentConfigurations = model.Elements.Where(e => e != null && string.Equals(e.Type, "apartmentConfiguration", StringComparison.OrdinalIgnoreCase)).ToList();
            int apartmentConfigurationsExcluded = apartmentConfigurations.Count(e => e.IsPrototypeExcluded);
            int apartmentConfigurationsMapperMatched = apartmentConfigurations.Count(e => e.MapperConfigMatched);
            QuanelinLogger.Info("P4D-33751 Revit-parity prototype exclusion: matchedElements=" + matched.ToString() +
                "; totalElements=" + model.Elements.Count.ToString() +
                "; apartmentConfigurations=" + apartmentConfigurations.Count.ToString() +
                "; apartmentConfigurationsExcluded=" + apartmentConfigurationsExcluded.ToString() +
                "; apartmentConfigurationsMapperMatched=" + apartmentConfigurationsMapperMatched.ToString() +
                "; traversal=isDecomposedBy-only; stopAtStorey=true.");
            if (apartmentConfigurationsExcluded > 0)
            {
                foreach (var excludedConfiguration in apartmentConfigurations.Where(e => e.IsPrototypeExcluded).Take(10))
                {
                    QuanelinLogger.Warn("[P4D-33751][PrototypeAudit] apartmentConfiguration excluded: id=" + (excludedConfiguration.Id ?? string.Empty) +
                        "; name=" + (excludedConfiguration.Name ?? string.Empty) +
                        "; reason=" + (excludedConfiguration.PrototypeExclusionReason ?? "unknown") +
                        "; owner=" + (excludedConfiguration.PrototypeDefinitionRootId ?? string.Empty) + ".");
                }
            }
        }

        /// <summary>
        /// An element is excluded when it is itself a prototype definition, when it has occurrence
        /// data but no prototype reference, or when an isDecomposedBy ancestor meets either test.
        /// ownerId names the element that triggered the rule: the element itself, or the matching
        /// ancestor.
        /// </summary>
        private static bool ShouldExcludePrototypeLikeRevit(QuanelinModelDto model, QuanelinElementDto element, out string reason, out string ownerId)
        {
            reason = null;
            ownerId = null;
            if (model == null || element == null)
                return false;

            if (element.IsPrototypeDefinition)
            {
                reason = "prototype-definition";
                ownerId = element.Id;
                return true;
            }

            // Occurrence data counts even when empty, so an element with occurrence {} and no
            // prototypeObjectRefId is excluded.
            if (element.HasOccurrenceData && string.IsNullOrWhiteSpace(element.OccurrencePrototypeObjectRefId))
            {
                reason = "occurrence-without-prototype-ref";
                ownerId = element.Id;
                return true;
            }

            string currentId = element.Id;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // The walk ends at a missing link or parent element, at a repeated id, or after 200
            // steps. In each of those cases the element is kept unless an earlier check already
            // matched.
            for (var guard = 0; guard < 200 && !string.IsNullOrWhiteSpace(currentId); guard++)
            {
                if (!seen.Add(currentId))
                    break;

                QuanelinRelationshipDto parentRelationship;
                if (!model.TryFindParentRelationship(currentId, "isDecomposedBy", out parentRelationship) || parentRelationship == null)
                    break;

                if (string.IsNullOrWhiteSpace(parentRelationship.SourceId))
                    break;

                var parentElement = model.GetElementById(parentRelationship.SourceId);
                if (parentElement == null)
                    break;

                if (parentElement.IsPrototypeDefinition)
                {
                    reason = "parent-is-prototype-definition";
                    ownerId = parentElement.Id;
                    return true;
                }

                if (parentElement.HasOccurrenceData && string.IsNullOrWhiteSpace(parentElement.OccurrencePrototypeObjectRefId))
                {
                    reason = "parent-is-uninstanced-occurrence";
                    ownerId = parentElement.Id;
                    return true;
                }

                currentId = parentElement.Id;

                // The storey test comes after the prototype checks, so a storey can still trigger
                // exclusion itself. Prototypes above storey level never exclude the elements below
                // it.
                if (string.Equals(parentElement.Type, "storey", StringComparison.OrdinalIgnoreCase))
                    break;
            }

            return false;
        }

        /// <summary>
        /// The prototype key is matched case-insensitively. An object counts even when empty, and
        /// an array only when it has items. Any other value counts when its trimmed text is
        /// non-empty and is not null or {}. Example: "prototype": "" gives false, while
        /// "prototype": [1] and "prototype": {} give true.
        /// </summary>
        private static bool HasDirectPrototypeKey(JObject obj)
        {
            if (obj == null)
                return false;

            var prototypeProperty = obj.Properties().FirstOrDefault(p => string.Equals(p.Name, "prototype", StringComparison.OrdinalIgnoreCase));
            if (prototypeProperty == null || prototypeProperty.Value == null || prototypeProperty.Value.Type == JTokenType.Null)
                return false;

            if (prototypeProperty.Value.Type == JTokenType.Object)
                return true;

            if (prototypeProperty.Value.Type == JTokenType.Array)
                return ((JArray)prototypeProperty.Value).Count > 0;

            var raw = prototypeProperty.Value.ToString().Trim();
            return raw.Length > 0 && !string.Equals(raw, "null", StringComparison.OrdinalIgnoreCase) && !string.Equals(raw, "{}", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Picks the parent link for a child: the first isDecomposedBy in document order, else the
        /// first contains, else the first candidate. Whether the link carries a placement plays no
        /// part here, unlike in GetPreferredSiteRelationship.
        /// </summary>
        private static RelationshipPlacement GetPreferredRelationship(
            IDictionary<string, List<RelationshipPlacement>> relationshipPlacements,
            string targetId)
        {
            if (relationshipPlacements == null || string.IsNullOrWhiteSpace(targetId))
                return null;

            List<RelationshipPlacement> candidates;
            if (!relationshipPlacements.TryGetValue(targetId, out candidates) || candidates == null || candidates.Count == 0)
                return null;

            var decomposedBy = candidates.FirstOrDefault(r => string.Equals(r.Type, "isDecomposedBy", StringComparison.OrdinalIgnoreCase));
            if (decomposedBy != null)
                return decomposedBy;

            var contains = candidates.FirstOrDefault(r => string.Equals(r.Type, "contains", StringComparison.OrdinalIgnoreCase));
            if (contains != null)
                return contains;

            return candidates[0];
        }

        /// <summary>
        /// Used for the site frame walk, where a link carrying a placement beats an unplaced link
        /// of the higher-ranked type. Example: a child with an unplaced isDecomposedBy and a placed
        /// contains resolves through the contains link here, but through the isDecomposedBy link in
        /// GetPreferredRelationship.
        /// </summary>
        private static RelationshipPlacement GetPreferredSiteRelationship(IDictionary<string, List<RelationshipPlacement>> relationshipPlacements, string targetId)
        {
            if (relationshipPlacements == null || string.IsNullOrWhiteSpace(targetId))
                return null;

            List<RelationshipPlacement> candidates;
            if (!relationshipPlacements.TryGetValue(targetId, out candidates) || candidates == null || candidates.Count == 0)
                return null;

            // Prefer hierarchy links that carry a placement, then fall back to hierarchy links without one.
            var placedDecomposedBy = candidates.FirstOrDefault(r => string.Equals(r.Type, "isDecomposedBy", StringComparison.OrdinalIgnoreCase) && r.Placement != null);
            if (placedDecomposedBy != null)
                return placedDecomposedBy;

            var placedContains = candidates.FirstOrDefault(r => string.Equals(r.Type, "contains", StringComparison.OrdinalIgnoreCase) && r.Placement != null);
            if (placedContains != null)
                return placedContains;

            var decomposedBy = candidates.FirstOrDefault(r => string.Equals(r.Type, "isDecomposedBy", StringComparison.OrdinalIgnoreCase));
            if (decomposedBy != null)
                return decomposedBy;

            var anyContains = candidates.FirstOrDefault(r => string.Equals(r.Type, "contains", StringComparison.OrdinalIgnoreCase));
            if (anyContains != null)
                return anyContains;

            return candidates[0];
        }

        /// <summary>
        /// The comparison ignores case, so IsDecomposedBy and CONTAINS also count as hierarchy
        /// links.
        /// </summary>
        private static bool IsPlacementHierarchyRelationship(string type)
        {
            return string.Equals(type, "isDecomposedBy", StringComparison.OrdinalIgnoreCase)
                || string.Equals(type, "contains", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Recursively composes the frames of the preferred links, from the topmost ancestor down
        /// to targetId. An id with no parent link returns null and is not memoized. A cycle back to
        /// an id still on the active stack also returns null, which the caller replaces with the
        /// identity. Example: a building linked from the site with origin (100,0,0) and a storey
        /// linked from that building with origin (0,0,3) give the storey the origin (100,0,3).
        /// </summary>
        private static PlacementFrame ResolveRelationshipFrame(
            string targetId,
            IDictionary<string, List<RelationshipPlacement>> relationshipPlacements,
            IDictionary<string, PlacementFrame> memo,
            ISet<string> active)
        {
            if (string.IsNullOrWhiteSpace(targetId))
                return null;

            PlacementFrame cached;
            if (memo.TryGetValue(targetId, out cached))
                return cached;

            if (active.Contains(targetId))
                return null;

            active.Add(targetId);

            var preferredRelationship = GetPreferredRelationship(relationshipPlacements, targetId);
            if (preferredRelationship == null)
            {
                active.Remove(targetId);
                return null;
            }

            var parentFrame = ResolveRelationshipFrame(preferredRelationship.SourceId, relationshipPlacements, memo, active) ?? PlacementFrame.Identity;
            var ownFrame = preferredRelationship.Placement == null
                ? PlacementFrame.Identity
                : PlacementFrame.FromJObject(preferredRelationship.Placement);

            var resolved = PlacementFrame.Compose(parentFrame, ownFrame);
            resolved.HasValue = (parentFrame != null && parentFrame.HasValue) || (ownFrame != null && ownFrame.HasValue);

            // The id is removed from the active set before memoizing, so sibling branches that
            // reach it later read it from memo instead of seeing a false cycle.
            active.Remove(targetId);
            memo[targetId] = resolved;
            return resolved;
        }

        /// <summary>
        /// Stores the ancestor chain frame without the element's own local placement.
        /// ApplyParentPlacementToRevitFamily later uses this origin for the family X and Y.
        /// </summary>
        private static void ApplyHierarchyPlacementFrame(PlacementFrame frame, QuanelinElementDto element)
        {
            if (frame == null || element == null)
                return;

            element.HierarchyPlacementOrigin = frame.Origin;
            element.HierarchyPlacementXAxis = frame.XAxis;
            element.HierarchyPlacementYAxis = frame.YAxis;
            element.HierarchyPlacementZAxis = frame.ZAxis;
            element.HasHierarchyPlacement = true;
        }

        /// <summary>
        /// Walks up isDecomposedBy links, taking the first one per child and ignoring contains,
        /// until it reaches a storey element. At a storey, the family origin keeps the strict chain
        /// X and Y, but takes Z from the storey's site frame plus the Z of the placement on the
        /// link that points at the storey. Example: strict origin (101,2,3.5), storey frame origin
        /// Z 3 and link origin Z 0.4 give (101,2,3.4). Without a storey, the strict chain origin is
        /// used unchanged.
        /// </summary>
        private static void ApplyRevitFamilyPlacementFrame(QuanelinElementDto element, PlacementFrame strictFrame, IDictionary<string, QuanelinElementDto> elementsById, IDictionary<string, List<RelationshipPlacement>> relationshipPlacements, IDictionary<string, PlacementFrame> memo)
        {
            if (element == null || strictFrame == null || string.IsNullOrWhiteSpace(element.Id) || elementsById == null || relationshipPlacements == null)
                return;

            var currentId = element.Id;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // seen and the 200-step cap end the walk on cycles or very deep chains. Both exits
            // fall through to the strict-origin fallback below.
            for (var guard = 0; guard < 200 && !string.IsNullOrWhiteSpace(currentId); guard++)
            {
                List<RelationshipPlacement> relationships;
                if (!seen.Add(currentId) || !relationshipPlacements.TryGetValue(currentId, out relationships) || relationships == null)
                    break;

                var isDecomposedByParent = relationships.FirstOrDefault(r => string.Equals(r.Type, "isDecomposedBy", StringComparison.OrdinalIgnoreCase));
                if (isDecomposedByParent == null || string.IsNullOrWhiteSpace(isDecomposedByParent.SourceId))
                    break;

                QuanelinElementDto parent;
                if (!elementsById.TryGetValue(isDecomposedByParent.SourceId, out parent) || parent == null)
                {
                    // An ancestor id missing from the element list is walked through by its
                    // relationship alone, so a storey can still be reached through unlisted
                    // intermediates.
                    currentId = isDecomposedByParent.SourceId;
                    continue;
                }

                if (string.Equals(parent.Type, "storey", StringComparison.OrdinalIgnoreCase))
                {
                    // The storey frame is resolved with a fresh memo, a fresh cycle set and the
                    // site preference rules, so it can differ from the strict chain frame. A
                    // storey without parent links gives the identity, so its level Z is 0.
                    var revitParentStoreyFrame = ResolveSiteRelationshipFrame(parent.Id, relationshipPlacements, new Dictionary<string, PlacementFrame>(StringComparer.OrdinalIgnoreCase), new HashSet<string>(StringComparer.OrdinalIgnoreCase)) ?? PlacementFrame.Identity;
                    double revitFamilyBaseOffset = 0.0;
                    // The offset comes from the link of currentId, whose source is the storey.
                    // That link belongs to the element itself only when the element sits directly
                    // under the storey.
                    if (isDecomposedByParent.Placement != null)
                        revitFamilyBaseOffset = ReadVectorObject(isDecomposedByParent.Placement["origin"], 0, 0, 0).Z;

                    element.RevitParentStoreyOrigin = revitParentStoreyFrame.Origin;
                    element.RevitFamilyBaseOffset = revitFamilyBaseOffset;
                    element.RevitParentStoreyId = parent.Id;
                    element.RevitParentStoreyName = parent.Name;
                    element.HasRevitParentStorey = true;

                    element.RevitFamilyPlacementOrigin = new QuanelinVector3Dto
                    {
                        X = strictFrame.Origin.X,
                        Y = strictFrame.Origin.Y,
                        Z = revitParentStoreyFrame.Origin.Z + revitFamilyBaseOffset,
                    };
                    element.HasRevitFamilyPlacement = true;

                    // A StoreyId read from the element's own fields is kept; the walked storey
                    // only fills a blank one.
                    if (string.IsNullOrWhiteSpace(element.StoreyId))
                        element.StoreyId = parent.Id;

                    AddMetadata(element, "quanelin:revitFamilyPlacement", "strict-xy-storey-level-z");
                    AddMetadata(element, "quanelin:revitParentStoreyId", parent.Id);
                    AddMetadata(element, "quanelin:revitParentStoreyName", parent.Name);
                    AddMetadata(element, "quanelin:revitFamilyBaseOffset", revitFamilyBaseOffset.ToString(CultureInfo.InvariantCulture));
                    return;
                }

                currentId = parent.Id;
            }

            // Reached when no storey ancestor is found, including when the walk stops on a cycle,
            // a missing link or the step cap.
            element.RevitFamilyPlacementOrigin = strictFrame.Origin;
            element.HasRevitFamilyPlacement = true;
            AddMetadata(element, "quanelin:revitFamilyPlacement", "strict-origin-fallback");
        }

        /// <summary>
        /// Overwrites the placement fields and Position with the composed world frame and marks the
        /// element as placed, so later ApplyParentPlacement calls treat it as already placed.
        /// </summary>
        private static void ApplyPlacementFrame(PlacementFrame frame, QuanelinElementDto element)
        {
            if (frame == null || element == null)
                return;

            element.PlacementOrigin = frame.Origin;
            element.PlacementXAxis = frame.XAxis;
            element.PlacementYAxis = frame.YAxis;
            element.PlacementZAxis = frame.ZAxis;
            element.Position = frame.Origin;
            element.HasPlacement = true;
        }

        /// <summary>
        /// Picks the building element from the raw JSON, preferring type buildingSpaceCriteria,
        /// then type building, then any type containing building with nature criteria. Its site
        /// frame is resolved with the placement-preferring rules. The model gets a scenario base
        /// placement only when that frame carries a placement and differs from the identity;
        /// otherwise the model's scenario fields are left as they were.
        /// </summary>
        private static void ComputeScenarioBasePlacement(JToken root, QuanelinModelDto model)
        {
            var relationships = FindRelationshipsArray(root);
            var elementsArray = FindElementsArray(root);
            if (relationships == null || elementsArray == null || model == null)
                return;

            var buildingElement = elementsArray
                .OfType<JObject>()
                .FirstOrDefault(e => string.Equals(ReadString(e, "type"), "buildingSpaceCriteria", StringComparison.OrdinalIgnoreCase));

            if (buildingElement == null)
            {
                buildingElement = elementsArray
                    .OfType<JObject>()
                    .FirstOrDefault(e => string.Equals(ReadString(e, "type"), "building", StringComparison.OrdinalIgnoreCase))
                    ?? elementsArray
                        .OfType<JObject>()
                        .FirstOrDefault(e =>
                        {
                            var type = ReadString(e, "type") ?? string.Empty;
                            var nature = ReadString(e, "nature") ?? string.Empty;
                            return type.IndexOf("building", StringComparison.OrdinalIgnoreCase) >= 0 &&
                                   string.Equals(nature, "criteria", StringComparison.OrdinalIgnoreCase);
                        });
            }

            var buildingId = buildingElement == null ? null : ReadString(buildingElement, "id");
            if (string.IsNullOrWhiteSpace(buildingId))
                return;

            // Built the same way as the lookup in ApplyRelationshipPlacements. The two are
            // independent, so a change to the filter there has to be repeated here to keep both
            // walks on the same links.
            var relationshipPlacements = relationships
                .OfType<JObject>()
                .Where(r => IsPlacementHierarchyRelationship(ReadString(r, "type")))
                .Select(r =>
                {
                    var rel = new RelationshipPlacement
                    {
                        Id = ReadString(r, "id"),
                        Type = ReadString(r, "type"),
                        SourceId = ReadString(r, "sourceId"),
                        TargetId = ReadString(r, "targetId")
                    };

                    rel.Placement = TryGetPlacementValue(r["dynamicFacets"]?["placement"]) ??
                                    TryGetPlacementValue(r["facets"]?["std.geom:Placement"]);
                    return rel;
                })
                .Where(r => !string.IsNullOrWhiteSpace(r.TargetId))
                .GroupBy(r => r.TargetId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

            // Unlike ResolveRelationshipFrame, the site resolver returns the identity for a root.
            // The top-level call therefore gives null only for a blank id, which was already ruled
            // out above.
            var siteFrame = ResolveSiteRelationshipFrame(buildingId, relationshipPlacements, new Dictionary<string, PlacementFrame>(StringComparer.OrdinalIgnoreCase), new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            if (siteFrame == null || !siteFrame.HasValue || IsIdentityLike(siteFrame))
                return;

            model.HasScenarioBasePlacement = true;
            model.ScenarioBasePlacement = ToDto(siteFrame);
            QuanelinLogger.Info("[ScenarioAlign][Rhino] Using Revit-parity SITE base transform from " +
                (ReadString(buildingElement, "type") ?? "element") +
                " " + buildingId + ".");
        }

        /// <summary>
        /// Same recursive composition as ResolveRelationshipFrame, with three differences: links
        /// carrying a placement are preferred, a parentless id resolves to the identity and is
        /// memoized, and HasValue comes from Compose alone, which ORs the parent and child flags.
        /// </summary>
        private static PlacementFrame ResolveSiteRelationshipFrame(
            string targetId,
            IDictionary<string, List<RelationshipPlacement>> relationshipPlacements,
            IDictionary<string, PlacementFrame> memo,
            ISet<string> active)
        {
            if (string.IsNullOrWhiteSpace(targetId))
                return null;

            PlacementFrame cached;
            if (memo.TryGetValue(targetId, out cached))
                return cached;

            if (active.Contains(targetId))
                return null;

            active.Add(targetId);

            var preferredRelationship = GetPreferredSiteRelationship(relationshipPlacements, targetId);
            if (preferredRelationship == null)
            {
                active.Remove(targetId);
                // Roots are memoized as the identity, so later lookups of the same root return it
                // without a new search.
                memo[targetId] = PlacementFrame.Identity;
                return PlacementFrame.Identity;
            }

            var parentFrame = ResolveSiteRelationshipFrame(preferredRelationship.SourceId, relationshipPlacements, memo, active) ?? PlacementFrame.Identity;
            var ownFrame = preferredRelationship.Placement == null
                ? PlacementFrame.Identity
                : PlacementFrame.FromJObject(preferredRelationship.Placement);

            var resolved = PlacementFrame.Compose(parentFrame, ownFrame);
            active.Remove(targetId);
            memo[targetId] = resolved;
            return resolved;
        }

        /// <summary>
        /// Every origin coordinate must be within 1e-6 of zero, and every axis within 1e-6 of its
        /// unit vector. A null frame also counts as identity, so the caller skips it.
        /// </summary>
        private static bool IsIdentityLike(PlacementFrame frame)
        {
            if (frame == null)
                return true;

            const double eps = 1e-6;
            return Math.Abs(frame.Origin.X) < eps &&
                   Math.Abs(frame.Origin.Y) < eps &&
                   Math.Abs(frame.Origin.Z) < eps &&
                   Math.Abs(frame.XAxis.X - 1.0) < eps &&
                   Math.Abs(frame.XAxis.Y) < eps &&
                   Math.Abs(frame.XAxis.Z) < eps &&
                   Math.Abs(frame.YAxis.X) < eps &&
                   Math.Abs(frame.YAxis.Y - 1.0) < eps &&
                   Math.Abs(frame.YAxis.Z) < eps &&
                   Math.Abs(frame.ZAxis.X) < eps &&
                   Math.Abs(frame.ZAxis.Y) < eps &&
                   Math.Abs(frame.ZAxis.Z - 1.0) < eps;
        }

        private static QuanelinPlacementFrameDto ToDto(PlacementFrame frame)
        {
            if (frame == null)
                return null;

            return new QuanelinPlacementFrameDto
            {
                Origin = frame.Origin,
                XAxis = frame.XAxis,
                YAxis = frame.YAxis,
                ZAxis = frame.ZAxis
            };
        }

        /// <summary>
        /// geometry.placement wins over facets std.geom:Placement. With neither, the placement
        /// fields are left as they were, and ReadElement falls back to ReadPosition.
        /// </summary>
        private static void ReadPlacement(JObject obj, QuanelinElementDto element)
        {
            var placement = TryGetPlacementValue(obj["geometry"]?["placement"]) ??
                            TryGetPlacementValue(obj["facets"]?["std.geom:Placement"]);
            if (placement == null) return;

            ApplyPlacementValue(placement, element);
        }

        /// <summary>
        /// A missing origin defaults to zero and missing axes to the unit axes. Axes are taken as
        /// written, with no normalization or orthogonality check.
        /// </summary>
        private static void ApplyPlacementValue(JObject placement, QuanelinElementDto element)
        {
            element.PlacementOrigin = ReadVectorObject(placement["origin"], 0, 0, 0);
            element.PlacementXAxis = ReadVectorObject(placement["xAxis"], 1, 0, 0);
            element.PlacementYAxis = ReadVectorObject(placement["yAxis"], 0, 1, 0);
            element.PlacementZAxis = ReadVectorObject(placement["zAxis"], 0, 0, 1);
            element.Position = element.PlacementOrigin;
            element.HasPlacement = true;
        }

        /// <summary>
        /// This is a lazy iterator, so nothing is read until the caller enumerates. Non-array input
        /// yields nothing, and non-object entries are skipped. Missing coordinates read as 0, with
        /// lower- or upper-case keys. Example: [{x:1,y:2},{X:3,Y:4,Z:5},7] yields (1,2,0) and
        /// (3,4,5).
        /// </summary>
        private static IEnumerable<QuanelinVector3Dto> ReadPointLoop(JToken token)
        {
            var array = token as JArray;
            if (array == null) yield break;

            foreach (var item in array)
            {
                var p = item as JObject;
                if (p == null) continue;

                yield return new QuanelinVector3Dto
                {
                    X = ReadDouble(p, "x", "X") ?? 0,
                    Y = ReadDouble(p, "y", "Y") ?? 0,
                    Z = ReadDouble(p, "z", "Z") ?? 0
                };
            }
        }

        /// <summary>
        /// Non-object tokens, including arrays such as [1,2,3], give the full default vector. Each
        /// missing or non-numeric coordinate falls back on its own. Example: { z: 1 } with defaults
        /// (1,0,0) gives (1,0,1).
        /// </summary>
        private static QuanelinVector3Dto ReadVectorObject(JToken token, double defaultX, double defaultY, double defaultZ)
        {
            var obj = token as JObject;
            if (obj == null)
                return new QuanelinVector3Dto { X = defaultX, Y = defaultY, Z = defaultZ };

            return new QuanelinVector3Dto
            {
                X = ReadDouble(obj, "x", "X") ?? defaultX,
                Y = ReadDouble(obj, "y", "Y") ?? defaultY,
                Z = ReadDouble(obj, "z", "Z") ?? defaultZ
            };
        }

        /// <summary>
        /// The paths are tried in order, and the first one that exists is taken even if it is
        /// neither an object nor an array of at least three items. In that case the result is the
        /// zero vector, and later paths are not tried.
        /// </summary>
        private static QuanelinVector3Dto ReadPosition(JObject obj)
        {
            var pos = obj.SelectToken("transform.position")
                   ?? obj.SelectToken("position")
                   ?? obj.SelectToken("location")
                   ?? obj.SelectToken("origin")
                   ?? obj.SelectToken("placement.position");

            var posObj = pos as JObject;
            if (posObj != null)
            {
                return new QuanelinVector3Dto
                {
                    X = ReadDouble(posObj, "x", "X") ?? 0,
                    Y = ReadDouble(posObj, "y", "Y") ?? 0,
                    Z = ReadDouble(posObj, "z", "Z") ?? 0
                };
            }

            var posArray = pos as JArray;
            if (posArray != null && posArray.Count >= 3)
            {
                return new QuanelinVector3Dto
                {
                    X = ToDouble(posArray[0]) ?? 0,
                    Y = ToDouble(posArray[1]) ?? 0,
                    Z = ToDouble(posArray[2]) ?? 0
                };
            }

            return QuanelinVector3Dto.Zero;
        }

        /// <summary>
        /// Sources in priority order: a rotation given in radians, then one given in degrees, then
        /// the transform.rotation object, whose z and w default to 0 and 1 and are combined as 2
        /// times atan2(z, w). Example: rotationDegrees 90 gives π/2, about 1.5708. With none of
        /// these, the result is 0.
        /// </summary>
        private static double ReadRotationZRadians(JObject obj)
        {
            var radians = ReadDouble(obj, "rotationZ", "rotation.z", "transform.rotationZ", "transform.rotation.z");
            if (radians.HasValue)
                return radians.Value;

            var degrees = ReadDouble(obj, "rotationDegrees", "rotationZDegrees", "transform.rotationZDegrees");
            if (degrees.HasValue)
                return degrees.Value * Math.PI / 180.0;

            var rotation = obj.SelectToken("transform.rotation") as JObject;
            if (rotation != null)
            {
                var z = ReadDouble(rotation, "z", "Z") ?? 0;
                var w = ReadDouble(rotation, "w", "W") ?? 1;
                return 2.0 * Math.Atan2(z, w);
            }

            return 0.0;
        }

        /// <summary>
        /// Takes the first color path that exists and accepts three forms: an object with r, g and
        /// b channels, an array of at least three numbers, or six hex digits with an optional
        /// leading #. Alpha is ignored, so the color is always opaque. Example: "#FF8000" gives
        /// (255,128,0). Any other form, such as three-digit hex, gives null.
        /// </summary>
        private static System.Drawing.Color? ReadColor(JToken root)
        {
            var color = root.SelectToken("color")
                     ?? root.SelectToken("material.color")
                     ?? root.SelectToken("dynamicFacets.color.value")
                     ?? root.SelectToken("display.color")
                     ?? root.SelectToken("style.value.color");

            var colorObj = color as JObject;
            if (colorObj != null)
            {
                var r = ToColorByte(ReadDouble(colorObj, "r", "R", "red"));
                var g = ToColorByte(ReadDouble(colorObj, "g", "G", "green"));
                var b = ToColorByte(ReadDouble(colorObj, "b", "B", "blue"));
                if (r.HasValue && g.HasValue && b.HasValue)
                    return System.Drawing.Color.FromArgb(r.Value, g.Value, b.Value);
            }

            var colorArray = color as JArray;
            if (colorArray != null && colorArray.Count >= 3)
            {
                var r = ToColorByte(ToDouble(colorArray[0]));
                var g = ToColorByte(ToDouble(colorArray[1]));
                var b = ToColorByte(ToDouble(colorArray[2]));
                if (r.HasValue && g.HasValue && b.HasValue)
                    return System.Drawing.Color.FromArgb(r.Value, g.Value, b.Value);
            }

            var text = color?.ToString();
            if (!string.IsNullOrWhiteSpace(text))
            {
                text = text.Trim().TrimStart('#');
                if (text.Length == 6 && int.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
                {
                    return System.Drawing.Color.FromArgb((rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255);
                }
            }

            return null;
        }

        /// <summary>
        /// Values from 0 to 1 inclusive are taken as fractions and scaled by 255; larger values are
        /// taken as bytes. Results are rounded and clamped to 0..255. Example: 0.5 becomes 127.5,
        /// which Math.Round takes to 128; 1 becomes 255, not 1; 300 is clamped to 255.
        /// </summary>
        private static int? ToColorByte(double? value)
        {
            if (!value.HasValue) return null;
            var c = value.Value;
            if (c >= 0.0 && c <= 1.0) c *= 255.0;
            return Math.Max(0, Math.Min(255, (int)Math.Round(c)));
        }

        /// <summary>
        /// Reads facets se.mat:StructuralMaterial directly, independent of the copy made into
        /// dynamicFacets.material. It accepts either a bare number or a measure object with a value
        /// property. Example: pileLength { value: 12 } gives 12, and pileLength 12 gives the same.
        /// </summary>
        private static double? ReadStandardStructuralMaterialMeasure(JObject obj, string propertyName)
        {
            if (obj == null || string.IsNullOrWhiteSpace(propertyName))
                return null;

            var raw = obj["facets"]?["se.mat:StructuralMaterial"]
                        ?["material"]
                        ?["value"]
                        ?[propertyName];
            if (raw == null || raw.Type == JTokenType.Null)
                return null;

            var measureObject = raw as JObject;
            if (measureObject != null && measureObject["value"] != null)
                return ToDouble(measureObject["value"]);

            return ToDouble(raw);
        }

        /// <summary>
        /// The first path whose token is non-null and whose text is non-blank wins. Values are
        /// converted with ToString, so numbers come back as text and objects as indented JSON.
        /// Example: id 42 reads as "42".
        /// </summary>
        private static string ReadString(JToken root, params string[] paths)
        {
            foreach (var path in paths)
            {
                var token = root.SelectToken(path);
                if (token == null || token.Type == JTokenType.Null)
                    continue;

                var value = token.ToString();
                if (!string.IsNullOrWhiteSpace(value))
                    return value;
            }

            return null;
        }

        private static double? ReadDouble(JToken root, params string[] paths)
        {
            foreach (var path in paths)
            {
                var token = root.SelectToken(path);
                var value = ToDouble(token);
                if (value.HasValue)
                    return value.Value;
            }

            return null;
        }

        /// <summary>
        /// Booleans are returned directly. Other tokens are parsed from their text, which
        /// bool.TryParse accepts in any casing, so "TRUE" works, while 1 and "yes" are skipped and
        /// the next path is tried.
        /// </summary>
        private static bool? ReadBool(JToken root, params string[] paths)
        {
            foreach (var path in paths)
            {
                var token = root.SelectToken(path);
                if (token == null || token.Type == JTokenType.Null)
                    continue;

                if (token.Type == JTokenType.Boolean)
                    return token.Value<bool>();

                // Bool may also arrive as the literal strings "true"/"false".
                bool parsed;
                if (bool.TryParse(token.ToString(), out parsed))
                    return parsed;
            }

            return null;
        }

        /// <summary>
        /// Numbers convert directly. An object is unwrapped through its value or Value property,
        /// recursively. Anything else is parsed from its text with invariant culture. Example: {
        /// value: "2.5" } gives 2.5, while "2,5" gives null because NumberStyles.Float does not
        /// allow the comma. Booleans and empty strings give null.
        /// </summary>
        private static double? ToDouble(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
                return null;

            if (token.Type == JTokenType.Float || token.Type == JTokenType.Integer)
                return token.Value<double>();

            if (token.Type == JTokenType.Object)
            {
                var obj = (JObject)token;
                var raw = obj["value"] ?? obj["Value"];
                var nested = ToDouble(raw);
                if (nested.HasValue)
                    return nested.Value;
            }

            var text = token.ToString();
            double parsed;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                return parsed;

            return null;
        }

        /// <summary>
        /// Returns the first candidate strictly above zero, skipping nulls, zeros and negatives, or
        /// 0 when none qualifies. Example: (null, -1, 0, 0.4, 2) gives 0.4.
        /// </summary>
        private static double FirstPositive(params double?[] values)
        {
            foreach (var value in values)
            {
                if (value.HasValue && value.Value > 0)
                    return value.Value;
            }

            return 0;
        }

        /// <summary>
        /// A blank value is never stored and never removes an existing entry. A non-blank value
        /// overwrites the key, so the later call wins.
        /// </summary>
        private static void AddMetadata(QuanelinElementDto element, string key, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                element.Metadata[key] = value;
        }

        /// <summary>
        /// Loads the full model first, so invalid or element-less JSON throws here. The text is
        /// then parsed again for the building scan.
        /// </summary>
        public static List<QuanelinBuildingDto> ExtractSolvedBuildingsFromJson(string json, string siteModelId)
        {
            var siteModel = LoadFromJson(json);
            return ExtractSolvedBuildingsFromJson(json, siteModel, siteModelId);
        }

        /// <summary>
        /// Lists every building element that has an id and a proxy model id, paired with the site
        /// element of the same id, matched case-insensitively; the pair is null when the site model
        /// lacks it. Unparseable JSON or a missing elements array yields an empty list rather than
        /// an exception. The list is ordered by name, ignoring case, and unnamed buildings are
        /// named from their id, e.g. Building b1.
        /// </summary>
        public static List<QuanelinBuildingDto> ExtractSolvedBuildingsFromJson(string json, QuanelinModelDto siteModel, string siteModelId)
        {
            var result = new List<QuanelinBuildingDto>();
            if (string.IsNullOrWhiteSpace(json) || siteModel == null)
                return result;

            JToken root;
            try
            {
                root = JToken.Parse(json);
            }
            catch
            {
                return result;
            }

            var elementsArray = FindElementsArray(root);
            if (elementsArray == null)
                return result;

            var siteBuildingsById = siteModel.Elements
                .Where(e => !string.IsNullOrWhiteSpace(e.Id))
                .GroupBy(e => e.Id, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            foreach (var obj in elementsArray.OfType<JObject>())
            {
                // Only type building matches here, ignoring case; buildingSpaceCriteria elements
                // are not listed.
                var type = ReadString(obj, "type");
                if (!string.Equals(type, "building", StringComparison.OrdinalIgnoreCase))
                    continue;

                var buildingId = ReadString(obj, "id");
                if (string.IsNullOrWhiteSpace(buildingId))
                    continue;

                var solvedModelId = ReadProxyModelId(obj);
                if (string.IsNullOrWhiteSpace(solvedModelId))
                    continue;

                QuanelinElementDto siteBuilding;
                siteBuildingsById.TryGetValue(buildingId, out siteBuilding);

                result.Add(new QuanelinBuildingDto
                {
                    BuildingId = buildingId,
                    Name = ReadString(obj, "name") ?? ("Building " + buildingId),
                    SolvedModelId = solvedModelId,
                    SiteModelId = siteModelId,
                    SiteBuildingElement = siteBuilding
                });
            }

            return result.OrderBy(b => b.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Fixed paths into the first proxyInfo entry are checked first. Then the first proxy
        /// container found is searched recursively for any modelId, and after that for any ModelId.
        /// Recursive results are trimmed; fixed-path results are returned as read, once non-blank.
        /// Example: proxy { proxyInfo: [ {}, { modelId: " m2 " } ] } misses the fixed paths and
        /// returns m2 from the search.
        /// </summary>
        private static string ReadProxyModelId(JObject obj)
        {
            var direct = ReadString(
                obj,
                "proxy.proxyInfo[0].modelId",
                "proxy.proxyInfo[0].modelID",
                "proxy.proxyInfo[0].id",
                "Proxy.ProxyInfo[0].ModelId",
                "dynamicFacets.proxy.proxyInfo[0].modelId",
                "dynamicFacets.proxyInfo[0].modelId",
                "dynamicFacets.solvedModelId",
                "facets.proxy.proxyInfo[0].modelId");

            if (!string.IsNullOrWhiteSpace(direct))
                return direct;

            var proxyToken = obj.SelectToken("proxy")
                          ?? obj.SelectToken("Proxy")
                          ?? obj.SelectToken("dynamicFacets.proxy")
                          ?? obj.SelectToken("dynamicFacets.proxyInfo");

            if (proxyToken == null)
                return null;

            foreach (var token in proxyToken.SelectTokens("$..modelId"))
            {
                var value = token == null ? null : token.ToString();
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }

            foreach (var token in proxyToken.SelectTokens("$..ModelId"))
            {
                var value = token == null ? null : token.ToString();
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }

            return null;
        }

        /// <summary>
        /// Re-expresses every element of the model inside the given parent frame. The family origin
        /// is transformed before the hierarchy frame because, for elements under a storey, it reads
        /// the untransformed HierarchyPlacementOrigin; swapping the two calls would apply the
        /// parent twice to the family X and Y. Elements without their own placement get their
        /// Position transformed, take the parent axes, and are marked as placed.
        /// </summary>
        public static void ApplyParentPlacement(QuanelinModelDto model, QuanelinPlacementFrameDto parentPlacementSource)
        {
            if (model == null || parentPlacementSource == null)
                return;

            foreach (var element in model.Elements)
            {
                if (element == null)
                    continue;

                ApplyParentPlacementToRevitFamily(element, parentPlacementSource);
                ApplyParentPlacementToHierarchy(element, parentPlacementSource);

                if (element.HasPlacement)
                {
                    // Example: a parent origin (10,0,0) with XAxis (0,1,0), YAxis (-1,0,0) and
                    // ZAxis (0,0,1) is a quarter turn about Z. A local origin (2,0,0) becomes
                    // (10,2,0), and the local XAxis (1,0,0) becomes (0,1,0).
                    var transformedOrigin = TransformPoint(parentPlacementSource, element.PlacementOrigin);
                    var transformedX = TransformVector(parentPlacementSource, element.PlacementXAxis);
                    var transformedY = TransformVector(parentPlacementSource, element.PlacementYAxis);
                    var transformedZ = TransformVector(parentPlacementSource, element.PlacementZAxis);

                    element.PlacementOrigin = transformedOrigin;
                    element.PlacementXAxis = transformedX;
                    element.PlacementYAxis = transformedY;
                    element.PlacementZAxis = transformedZ;
                    element.Position = transformedOrigin;
                }
                else
                {
                    // Position is treated as local coordinates. A null Position is taken as the
                    // origin, so the element lands on the parent origin.
                    element.PlacementOrigin = TransformPoint(parentPlacementSource, element.Position ?? QuanelinVector3Dto.Zero);
                    element.PlacementXAxis = parentPlacementSource.XAxis;
                    element.PlacementYAxis = parentPlacementSource.YAxis;
                    element.PlacementZAxis = parentPlacementSource.ZAxis;
                    element.Position = element.PlacementOrigin;
                    element.HasPlacement = true;
                }

                AddMetadata(element, "quanelin:placementSource", "site-scenario-base-transform");
            }
        }

        /// <summary>
        /// Same transformation, using the placement fields of a site element; nothing happens when
        /// that element has no placement. Unlike the frame overload, this one also writes the
        /// parent element's id and name into each element's metadata.
        /// </summary>
        public static void ApplyParentPlacement(QuanelinModelDto model, QuanelinElementDto parentPlacementSource)
        {
            if (model == null || parentPlacementSource == null || !parentPlacementSource.HasPlacement)
                return;

            foreach (var element in model.Elements)
            {
                if (element == null)
                    continue;

                ApplyParentPlacementToRevitFamily(element, parentPlacementSource);
                ApplyParentPlacementToHierarchy(element, parentPlacementSource);

                if (element.HasPlacement)
                {
                    var transformedOrigin = TransformPoint(parentPlacementSource, element.PlacementOrigin);
                    var transformedX = TransformVector(parentPlacementSource, element.PlacementXAxis);
                    var transformedY = TransformVector(parentPlacementSource, element.PlacementYAxis);
                    var transformedZ = TransformVector(parentPlacementSource, element.PlacementZAxis);

                    element.PlacementOrigin = transformedOrigin;
                    element.PlacementXAxis = transformedX;
                    element.PlacementYAxis = transformedY;
                    element.PlacementZAxis = transformedZ;
                    element.Position = transformedOrigin;
                }
                else
                {
                    element.PlacementOrigin = TransformPoint(parentPlacementSource, element.Position ?? QuanelinVector3Dto.Zero);
                    element.PlacementXAxis = parentPlacementSource.PlacementXAxis;
                    element.PlacementYAxis = parentPlacementSource.PlacementYAxis;
                    element.PlacementZAxis = parentPlacementSource.PlacementZAxis;
                    element.Position = element.PlacementOrigin;
                    element.HasPlacement = true;
                }

                AddMetadata(element, "quanelin:siteBuildingId", parentPlacementSource.Id);
                AddMetadata(element, "quanelin:siteBuildingName", parentPlacementSource.Name);
                AddMetadata(element, "quanelin:placementSource", "site-building-proxy");
            }
        }

        /// <summary>
        /// Applies only to elements that received a family placement. For storey-based placements,
        /// X and Y are recomputed from the transformed hierarchy origin, and Z from the transformed
        /// storey origin plus the stored base offset. The offset is therefore added to world Z
        /// after the transform rather than being rotated with it. Other family origins are
        /// transformed as a point.
        /// </summary>
        private static void ApplyParentPlacementToRevitFamily(QuanelinElementDto element, QuanelinPlacementFrameDto parent)
        {
            if (element == null || parent == null || !element.HasRevitFamilyPlacement)
                return;

            if (element.HasRevitParentStorey && element.HasHierarchyPlacement)
            {
                var transformedHierarchyOrigin = TransformPoint(parent, element.HierarchyPlacementOrigin);
                var transformedStoreyOrigin = TransformPoint(parent, element.RevitParentStoreyOrigin);

                element.RevitParentStoreyOrigin = transformedStoreyOrigin;
                element.RevitFamilyPlacementOrigin = new QuanelinVector3Dto
                {
                    X = transformedHierarchyOrigin.X,
                    Y = transformedHierarchyOrigin.Y,
                    Z = transformedStoreyOrigin.Z + element.RevitFamilyBaseOffset
                };
                return;
            }

            element.RevitFamilyPlacementOrigin = TransformPoint(parent, element.RevitFamilyPlacementOrigin);
        }

        /// <summary>
        /// Element-based twin of the overload above. It also requires the parent element to be
        /// placed, since its transform reads the parent's placement fields.
        /// </summary>
        private static void ApplyParentPlacementToRevitFamily(QuanelinElementDto element, QuanelinElementDto parent)
        {
            if (element == null || parent == null || !parent.HasPlacement || !element.HasRevitFamilyPlacement)
                return;

            if (element.HasRevitParentStorey && element.HasHierarchyPlacement)
            {
                var transformedHierarchyOrigin = TransformPoint(parent, element.HierarchyPlacementOrigin);
                var transformedStoreyOrigin = TransformPoint(parent, element.RevitParentStoreyOrigin);

                element.RevitParentStoreyOrigin = transformedStoreyOrigin;
                element.RevitFamilyPlacementOrigin = new QuanelinVector3Dto
                {
                    X = transformedHierarchyOrigin.X,
                    Y = transformedHierarchyOrigin.Y,
                    Z = transformedStoreyOrigin.Z + element.RevitFamilyBaseOffset
                };
                return;
            }

            element.RevitFamilyPlacementOrigin = TransformPoint(parent, element.RevitFamilyPlacementOrigin);
        }

        /// <summary>
        /// An element without a hierarchy frame is treated as having the identity frame. Afterwards
        /// every element carries a hierarchy frame, which is at least the parent frame.
        /// </summary>
        private static void ApplyParentPlacementToHierarchy(QuanelinElementDto element, QuanelinPlacementFrameDto parent)
        {
            if (element == null || parent == null)
                return;

            var currentOrigin = element.HasHierarchyPlacement ? element.HierarchyPlacementOrigin : QuanelinVector3Dto.Zero;
            var currentX = element.HasHierarchyPlacement ? element.HierarchyPlacementXAxis : new QuanelinVector3Dto { X = 1, Y = 0, Z = 0 };
            var currentY = element.HasHierarchyPlacement ? element.HierarchyPlacementYAxis : new QuanelinVector3Dto { X = 0, Y = 1, Z = 0 };
            var currentZ = element.HasHierarchyPlacement ? element.HierarchyPlacementZAxis : new QuanelinVector3Dto { X = 0, Y = 0, Z = 1 };

            element.HierarchyPlacementOrigin = TransformPoint(parent, currentOrigin);
            element.HierarchyPlacementXAxis = TransformVector(parent, currentX);
            element.HierarchyPlacementYAxis = TransformVector(parent, currentY);
            element.HierarchyPlacementZAxis = TransformVector(parent, currentZ);
            element.HasHierarchyPlacement = true;
        }

        /// <summary>
        /// Element-based twin of the overload above; it does nothing when the parent element has no
        /// placement.
        /// </summary>
        private static void ApplyParentPlacementToHierarchy(QuanelinElementDto element, QuanelinElementDto parent)
        {
            if (element == null || parent == null || !parent.HasPlacement)
                return;

            var currentOrigin = element.HasHierarchyPlacement ? element.HierarchyPlacementOrigin : QuanelinVector3Dto.Zero;
            var currentX = element.HasHierarchyPlacement ? element.HierarchyPlacementXAxis : new QuanelinVector3Dto { X = 1, Y = 0, Z = 0 };
            var currentY = element.HasHierarchyPlacement ? element.HierarchyPlacementYAxis : new QuanelinVector3Dto { X = 0, Y = 1, Z = 0 };
            var currentZ = element.HasHierarchyPlacement ? element.HierarchyPlacementZAxis : new QuanelinVector3Dto { X = 0, Y = 0, Z = 1 };

            element.HierarchyPlacementOrigin = TransformPoint(parent, currentOrigin);
            element.HierarchyPlacementXAxis = TransformVector(parent, currentX);
            element.HierarchyPlacementYAxis = TransformVector(parent, currentY);
            element.HierarchyPlacementZAxis = TransformVector(parent, currentZ);
            element.HasHierarchyPlacement = true;
        }

        /// <summary>
        /// Maps local coordinates into the parent frame: the origin, plus p.X along XAxis, p.Y
        /// along YAxis and p.Z along ZAxis. The axes are used as given, so non-unit axes scale the
        /// result and skewed axes shear it.
        /// </summary>
        private static QuanelinVector3Dto TransformPoint(QuanelinPlacementFrameDto parent, QuanelinVector3Dto p)
        {
            return new QuanelinVector3Dto
            {
                X = parent.Origin.X + parent.XAxis.X * p.X + parent.YAxis.X * p.Y + parent.ZAxis.X * p.Z,
                Y = parent.Origin.Y + parent.XAxis.Y * p.X + parent.YAxis.Y * p.Y + parent.ZAxis.Y * p.Z,
                Z = parent.Origin.Z + parent.XAxis.Z * p.X + parent.YAxis.Z * p.Y + parent.ZAxis.Z * p.Z
            };
        }

        /// <summary>
        /// Same mapping without the origin, for directions such as axes, which must not pick up the
        /// parent's translation.
        /// </summary>
        private static QuanelinVector3Dto TransformVector(QuanelinPlacementFrameDto parent, QuanelinVector3Dto v)
        {
            return new QuanelinVector3Dto
            {
                X = parent.XAxis.X * v.X + parent.YAxis.X * v.Y + parent.ZAxis.X * v.Z,
                Y = parent.XAxis.Y * v.X + parent.YAxis.Y * v.Y + parent.ZAxis.Y * v.Z,
                Z = parent.XAxis.Z * v.X + parent.YAxis.Z * v.Y + parent.ZAxis.Z * v.Z
            };
        }

        /// <summary>
        /// Same as the frame overload, but reads the element's placement fields. The public callers
        /// check HasPlacement on the parent before reaching it.
        /// </summary>
        private static QuanelinVector3Dto TransformPoint(QuanelinElementDto parent, QuanelinVector3Dto p)
        {
            return new QuanelinVector3Dto
            {
                X = parent.PlacementOrigin.X + parent.PlacementXAxis.X * p.X + parent.PlacementYAxis.X * p.Y + parent.PlacementZAxis.X * p.Z,
                Y = parent.PlacementOrigin.Y + parent.PlacementXAxis.Y * p.X + parent.PlacementYAxis.Y * p.Y + parent.PlacementZAxis.Y * p.Z,
                Z = parent.PlacementOrigin.Z + parent.PlacementXAxis.Z * p.X + parent.PlacementYAxis.Z * p.Y + parent.PlacementZAxis.Z * p.Z
            };
        }

        private static QuanelinVector3Dto TransformVector(QuanelinElementDto parent, QuanelinVector3Dto v)
        {
            return new QuanelinVector3Dto
            {
                X = parent.PlacementXAxis.X * v.X + parent.PlacementYAxis.X * v.Y + parent.PlacementZAxis.X * v.Z,
                Y = parent.PlacementXAxis.Y * v.X + parent.PlacementYAxis.Y * v.Y + parent.PlacementZAxis.Y * v.Z,
                Z = parent.PlacementXAxis.Z * v.X + parent.PlacementYAxis.Z * v.Y + parent.PlacementZAxis.Z * v.Z
            };
        }

        /// <summary>
        /// Working copy of one hierarchy relationship. Placement holds the unwrapped raw placement
        /// JSON, or null when the link carries none.
        /// </summary>
        private sealed class RelationshipPlacement
        {
            public string Id { get; set; }
            public string Type { get; set; }
            public string SourceId { get; set; }
            public string TargetId { get; set; }
            public JObject Placement { get; set; }
        }

        /// <summary>
        /// Frame used while composing chains. HasValue records whether any real placement went into
        /// the frame, which lets callers tell an identity built from nothing apart from a placement
        /// that happens to equal the identity.
        /// </summary>
        private sealed class PlacementFrame
        {
            /// <summary>
            /// Shared instance returned wherever a placement is missing. No code in this class
            /// assigns to its properties, and because its HasValue is false, composing two
            /// identities stays without a value.
            /// </summary>
            public static readonly PlacementFrame Identity = new PlacementFrame
            {
                Origin = QuanelinVector3Dto.Zero,
                XAxis = new QuanelinVector3Dto { X = 1, Y = 0, Z = 0 },
                YAxis = new QuanelinVector3Dto { X = 0, Y = 1, Z = 0 },
                ZAxis = new QuanelinVector3Dto { X = 0, Y = 0, Z = 1 },
                HasValue = false
            };

            public QuanelinVector3Dto Origin { get; set; }
            public QuanelinVector3Dto XAxis { get; set; }
            public QuanelinVector3Dto YAxis { get; set; }
            public QuanelinVector3Dto ZAxis { get; set; }
            public bool HasValue { get; set; }

            /// <summary>
            /// A null or unplaced element gives the identity. A placed element's frame is always
            /// marked as having a value.
            /// </summary>
            public static PlacementFrame FromElement(QuanelinElementDto element)
            {
                if (element == null || !element.HasPlacement)
                    return Identity;

                return new PlacementFrame
                {
                    Origin = element.PlacementOrigin,
                    XAxis = element.PlacementXAxis,
                    YAxis = element.PlacementYAxis,
                    ZAxis = element.PlacementZAxis,
                    HasValue = true
                };
            }

            /// <summary>
            /// Reads a raw placement object with the usual per-axis defaults. Any object counts as
            /// a value, even one without an origin.
            /// </summary>
            public static PlacementFrame FromJObject(JObject placement)
            {
                if (placement == null)
                    return Identity;

                return new PlacementFrame
                {
                    Origin = ReadVectorObject(placement["origin"], 0, 0, 0),
                    XAxis = ReadVectorObject(placement["xAxis"], 1, 0, 0),
                    YAxis = ReadVectorObject(placement["yAxis"], 0, 1, 0),
                    ZAxis = ReadVectorObject(placement["zAxis"], 0, 0, 1),
                    HasValue = true
                };
            }

            /// <summary>
            /// Expresses child, given in parent's local coordinates, in parent's outer coordinates:
            /// the child origin is transformed as a point and its axes as vectors. Nulls are read
            /// as the identity, and Compose(a, b) applies b inside a. Example: a parent origin
            /// (100,0,0) and a child origin (0,0,3), both with unit axes, give the origin
            /// (100,0,3).
            /// </summary>
            public static PlacementFrame Compose(PlacementFrame parent, PlacementFrame child)
            {
                parent = parent ?? Identity;
                child = child ?? Identity;

                return new PlacementFrame
                {
                    Origin = TransformPoint(parent, child.Origin),
                    XAxis = TransformVector(parent, child.XAxis),
                    YAxis = TransformVector(parent, child.YAxis),
                    ZAxis = TransformVector(parent, child.ZAxis),
                    HasValue = parent.HasValue || child.HasValue
                };
            }

            /// <summary>
            /// Same column layout as the outer TransformPoint and TransformVector, applied to a
            /// PlacementFrame instead of a DTO or element.
            /// </summary>
            private static QuanelinVector3Dto TransformPoint(PlacementFrame frame, QuanelinVector3Dto p)
            {
                return new QuanelinVector3Dto
                {
                    X = frame.Origin.X + frame.XAxis.X * p.X + frame.YAxis.X * p.Y + frame.ZAxis.X * p.Z,
                    Y = frame.Origin.Y + frame.XAxis.Y * p.X + frame.YAxis.Y * p.Y + frame.ZAxis.Y * p.Z,
                    Z = frame.Origin.Z + frame.XAxis.Z * p.X + frame.YAxis.Z * p.Y + frame.ZAxis.Z * p.Z
                };
            }

            private static QuanelinVector3Dto TransformVector(PlacementFrame frame, QuanelinVector3Dto v)
            {
                return new QuanelinVector3Dto
                {
                    X = frame.XAxis.X * v.X + frame.YAxis.X * v.Y + frame.ZAxis.X * v.Z,
                    Y = frame.XAxis.Y * v.X + frame.YAxis.Y * v.Y + frame.ZAxis.Y * v.Z,
                    Z = frame.XAxis.Z * v.X + frame.YAxis.Z * v.Y + frame.ZAxis.Z * v.Z
                };
            }
        }

        /// <summary>
        /// Any exception while counting or logging is swallowed, so a logging failure never fails a
        /// load that already succeeded. Geometry types are compared ignoring case. The brep and
        /// sweep counts include only elements whose geometry was actually read. Zero-depth profiles
        /// are extrusions with at least three outline points and a depth of at most 0.001.
        /// </summary>
        private static void LogModelMappingSummary(QuanelinModelDto model)
        {
            try
            {
                var extrusionCount = model.Elements.Count(e => string.Equals(e.GeometryType, "extrusion2d", StringComparison.OrdinalIgnoreCase));
                var zeroDepthProfileCount = model.Elements.Count(e => string.Equals(e.GeometryType, "extrusion2d", StringComparison.OrdinalIgnoreCase) && e.ExtrusionDepth <= 0.001 && e.ProfileOuterLoop.Count >= 3);
                var brepCount = model.Elements.Count(e => string.Equals(e.GeometryType, "facetedBrep", StringComparison.OrdinalIgnoreCase) && e.FacetedBrepFaces.Count > 0);
                var sweepCount = model.Elements.Count(e => string.Equals(e.GeometryType, "sweptDisk", StringComparison.OrdinalIgnoreCase) && e.HasSweptDisk);
                QuanelinLogger.Info("QUANELIN JSON mapping summary: elements=" + model.Elements.Count.ToString() + "; extrusion2d=" + extrusionCount.ToString() + "; zero-depth profiles=" + zeroDepthProfileCount.ToString() + "; facetedBrep=" + brepCount.ToString() + "; sweptDisk=" + sweepCount.ToString() + ".");
            }
            catch
            {
            }
        }
    }
}
