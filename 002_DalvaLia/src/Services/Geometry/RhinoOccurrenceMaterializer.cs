/*
 * Rebuilds lightweight occurrence elements into full elements. Geometry, dimensions and
 * descriptive data come from the prototype element named by OccurrencePrototypeObjectRefId, while
 * id, parent, placement frames and visibility stay with the occurrence. The constructor indexes
 * the model's elements by id, and each ResolveForGeneration call uses that index to decide whether
 * to merge. Elements that are not merged are returned unchanged. Counters grow across calls on one
 * instance, and LogSummary reports whatever has been counted so far.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json.Linq;

using DalvaLia.Models;

namespace DalvaLia.Services.Geometry
{
    /// <summary>
    /// Converts lightweight B360 Facets occurrences back into full geometry payloads using their prototypeId.
    /// This keeps all positions/axes/links from the occurrence while borrowing catalog geometry and material data.
    /// </summary>
    internal sealed class RhinoOccurrenceMaterializer
    {
        /// <summary>
        /// Id lookup, case-insensitive. Blank ids are skipped, and among ids that collide, such as
        /// "A" and "a", only the first element is kept.
        /// </summary>
        private readonly Dictionary<string, QuanelinElementDto> _elementsById;
        /// <summary>
        /// These counters are never reset. _resolvedCount counts merges, the next four count
        /// subsets of those merges by classifier result, and _missingPrototypeCount counts leaf
        /// occurrences whose prototype id is not in the index.
        /// </summary>
        private int _resolvedCount;
        private int _resolvedStructuralCount;
        private int _resolvedColumnCount;
        private int _resolvedPileCount;
        private int _resolvedPileCapCount;
        private int _missingPrototypeCount;

        public RhinoOccurrenceMaterializer(QuanelinModelDto model)
        {
            // Grouping and taking the first element before ToDictionary keeps duplicate ids from
            // making ToDictionary throw.
            _elementsById = (model?.Elements ?? Enumerable.Empty<QuanelinElementDto>())
                .Where(e => e != null && !string.IsNullOrWhiteSpace(e.Id))
                .GroupBy(e => e.Id, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToDictionary(e => e.Id, e => e, StringComparer.OrdinalIgnoreCase);
        }

        public int ResolvedCount => _resolvedCount;
        public int ResolvedStructuralCount => _resolvedStructuralCount;
        public int ResolvedColumnCount => _resolvedColumnCount;
        public int ResolvedPileCount => _resolvedPileCount;
        public int ResolvedPileCapCount => _resolvedPileCapCount;
        public int MissingPrototypeCount => _missingPrototypeCount;

        /// <summary>
        /// Decides whether an occurrence should borrow prototype data. Without a prototype
        /// reference the answer is always false.
        /// </summary>
        public bool IsLeafOccurrence(QuanelinElementDto element)
        {
            if (element == null || string.IsNullOrWhiteSpace(element.OccurrencePrototypeObjectRefId))
            {
                return false;
            }

            // When a root reference exists, only the root decides. An occurrence that is its own
            // root (Id "occ-1", root "occ-1") is not a leaf, while root "occ-0" makes it a leaf
            // even if its prototype is absent from the index.
            if (!string.IsNullOrWhiteSpace(element.OccurrenceRootRefId))
            {
                return !string.Equals(element.OccurrenceRootRefId, element.Id, StringComparison.OrdinalIgnoreCase);
            }

            // Without a root reference, the element counts as a leaf only if the prototype is
            // present and passes the physical-source test.
            return _elementsById.TryGetValue(element.OccurrencePrototypeObjectRefId, out var source)
                && source != null
                && IsPhysicalPrototypeSource(source);
        }

        public QuanelinElementDto ResolveForGeneration(QuanelinElementDto occurrence)
        {
            // Non-leaf input is handed back as the same instance, not a copy.
            if (!IsLeafOccurrence(occurrence))
            {
                return occurrence;
            }

            // This branch is reached only through the root-reference path, because the other path
            // already required the prototype to exist.
            if (!_elementsById.TryGetValue(occurrence.OccurrencePrototypeObjectRefId, out var source) || source == null)
            {
                _missingPrototypeCount++;
                return occurrence;
            }

            // The physical test is repeated here because the root-reference path in
            // IsLeafOccurrence skips it.
            if (!IsPhysicalPrototypeSource(source))
            {
                return occurrence;
            }

            // Merging builds a new element. Geometry JSON and vectors are cloned, so later edits
            // to the result do not reach the occurrence or the prototype.
            var materialized = MergeOccurrenceWithPrototype(occurrence, source);
            _resolvedCount++;
            // The classifier runs on the merged element, so a type or nature borrowed from the
            // prototype affects these counts.
            if (QuanelinStructuralClassifier.IsStructuralCandidate(materialized)) _resolvedStructuralCount++;
            if (QuanelinStructuralClassifier.IsColumnLike(materialized)) _resolvedColumnCount++;
            if (QuanelinStructuralClassifier.IsPileLike(materialized)) _resolvedPileCount++;
            if (QuanelinStructuralClassifier.IsPileCapLike(materialized)) _resolvedPileCapCount++;

            // Limits per-element logging to the first 20 merges and then every 250th: merges 1 to
            // 20, 250, 500, and so on.
            if (_resolvedCount <= 20 || (_resolvedCount % 250) == 0)
            {
                QuanelinLogger.Info(
                    "[P4D-33389][OccurrenceMaterialized] occurrence=" + (occurrence.Name ?? occurrence.Id) +
                    "; occurrenceType=" + (occurrence.Type ?? string.Empty) +
                    "; prototypeSource=" + (source.Name ?? source.Id) +
                    "; prototypeType=" + (source.Type ?? string.Empty) +
                    "; geometry=" + (materialized.GeometryType ?? string.Empty) +
                    "; productType=" + (materialized.ProductType ?? string.Empty) +
                    "; structural=" + QuanelinStructuralClassifier.IsStructuralCandidate(materialized) + ".");
            }

            return materialized;
        }

        public void LogSummary()
        {
            QuanelinLogger.Info(
                "[P4D-33389][OccurrenceMaterializationSummary] resolved=" + _resolvedCount +
                "; structural=" + _resolvedStructuralCount +
                "; columns=" + _resolvedColumnCount +
                "; piles=" + _resolvedPileCount +
                "; pileCaps=" + _resolvedPileCapCount +
                "; missingPrototypeRefs=" + _missingPrototypeCount + ".");
        }

        /// <summary>
        /// Rejects prototype sources whose normalized type contains "prototype", equals
        /// "structuralnode" or ends in "criteria". Otherwise a source qualifies if it has either
        /// geometry JSON, if the classifier calls it structural, or if any listed dimension is
        /// positive. For example, a source with no JSON and no structural match but Width 0.3
        /// passes, while one with all dimensions at zero fails.
        /// </summary>
        private static bool IsPhysicalPrototypeSource(QuanelinElementDto source)
        {
            if (source == null) return false;
            var normalizedType = QuanelinStructuralClassifier.Normalize(source.Type);
            if (normalizedType.Contains("prototype") || normalizedType == "structuralnode" || normalizedType.EndsWith("criteria", StringComparison.Ordinal))
            {
                return false;
            }

            if (source.PrimaryGeometryJson != null || source.DisplayGeometryJson != null) return true;
            return QuanelinStructuralClassifier.IsStructuralCandidate(source) ||
                   source.Width > 0.0 || source.Depth > 0.0 || source.Height > 0.0 ||
                   source.Length > 0.0 || source.Thickness > 0.0 || source.Diameter > 0.0;
        }

        private static QuanelinElementDto MergeOccurrenceWithPrototype(QuanelinElementDto occurrence, QuanelinElementDto source)
        {
            // Text fields take the occurrence's value when it is not blank and the prototype's
            // otherwise. Id and ParentId come only from the occurrence.
            var dto = new QuanelinElementDto
            {
                Id = occurrence.Id,
                Name = FirstText(occurrence.Name, source.Name),
                Type = PreferSemanticText(occurrence.Type, source.Type),
                Nature = PreferNature(occurrence.Nature, source.Nature),
                ProductType = FirstText(occurrence.ProductType, source.ProductType),
                ParentId = occurrence.ParentId,
                BuildingId = FirstText(occurrence.BuildingId, source.BuildingId),
                BuildingName = FirstText(occurrence.BuildingName, source.BuildingName),
                StoreyId = FirstText(occurrence.StoreyId, source.StoreyId),
                ConfigId = FirstText(occurrence.ConfigId, source.ConfigId),
                Hash = FirstText(occurrence.Hash, source.Hash),
                MapperConfigVersion = FirstText(occurrence.MapperConfigVersion, source.MapperConfigVersion)
            };

            // Preserve B360/MapperConfig source and layer metadata from either side.
            dto.MapperConfigMatched = occurrence.MapperConfigMatched || source.MapperConfigMatched;
            dto.MapperConfigSourceRevitCategory = FirstText(occurrence.MapperConfigSourceRevitCategory, source.MapperConfigSourceRevitCategory);
            dto.RhinoLayerCategory = FirstText(occurrence.RhinoLayerCategory, source.RhinoLayerCategory);
            dto.RhinoLayerSubCategory = FirstText(occurrence.RhinoLayerSubCategory, source.RhinoLayerSubCategory);
            dto.RhinoObjectType = FirstText(occurrence.RhinoObjectType, source.RhinoObjectType);
            dto.SourceFamilyMappingTypeResolution = FirstText(occurrence.SourceFamilyMappingTypeResolution, source.SourceFamilyMappingTypeResolution);
            dto.SourceFamilyMappingFamily = FirstText(occurrence.SourceFamilyMappingFamily, source.SourceFamilyMappingFamily);

            dto.GeometryType = FirstText(occurrence.GeometryType, source.GeometryType);
            dto.DisplayGeometryType = FirstText(occurrence.DisplayGeometryType, source.DisplayGeometryType);
            // The occurrence's primary geometry wins when present, otherwise the prototype's is
            // used, and either way it is deep-cloned.
            dto.PrimaryGeometryJson = CloneFirst(occurrence.PrimaryGeometryJson, source.PrimaryGeometryJson);

            // For normal occurrences, prefer the occurrence display payload if it exists.
            dto.DisplayGeometryJson = CloneOccurrenceDisplayOrPrototype(occurrence, source);
            // The occurrence links are kept, and the merged element is marked as not being a
            // prototype definition.
            dto.OccurrencePrototypeObjectRefId = occurrence.OccurrencePrototypeObjectRefId;
            dto.OccurrenceRootRefId = occurrence.OccurrenceRootRefId;
            dto.IsPrototypeDefinition = false;
            dto.PrototypeDefinitionRootId = occurrence.PrototypeDefinitionRootId;

            // Placement comes only from the occurrence. CloneVector turns a null vector into
            // (0,0,0) instead of leaving it null, and the Has* flags are copied as they are.
            dto.Position = CloneVector(occurrence.Position);
            dto.RotationZRadians = occurrence.RotationZRadians;
            dto.HierarchyPlacementOrigin = CloneVector(occurrence.HierarchyPlacementOrigin);
            dto.HierarchyPlacementXAxis = CloneVector(occurrence.HierarchyPlacementXAxis);
            dto.HierarchyPlacementYAxis = CloneVector(occurrence.HierarchyPlacementYAxis);
            dto.HierarchyPlacementZAxis = CloneVector(occurrence.HierarchyPlacementZAxis);
            dto.HasHierarchyPlacement = occurrence.HasHierarchyPlacement;

            dto.PlacementOrigin = CloneVector(occurrence.PlacementOrigin);
            dto.PlacementXAxis = CloneVector(occurrence.PlacementXAxis);
            dto.PlacementYAxis = CloneVector(occurrence.PlacementYAxis);
            dto.PlacementZAxis = CloneVector(occurrence.PlacementZAxis);
            dto.HasPlacement = occurrence.HasPlacement;

            dto.RevitFamilyPlacementOrigin = CloneVector(occurrence.RevitFamilyPlacementOrigin);
            dto.RevitParentStoreyOrigin = CloneVector(occurrence.RevitParentStoreyOrigin);
            dto.HasRevitFamilyPlacement = occurrence.HasRevitFamilyPlacement;
            dto.HasRevitParentStorey = occurrence.HasRevitParentStorey;
            dto.RevitParentStoreyId = occurrence.RevitParentStoreyId;
            dto.RevitParentStoreyName = occurrence.RevitParentStoreyName;
            dto.RevitFamilyBaseOffset = occurrence.RevitFamilyBaseOffset;

            // A dimension is taken from the occurrence only if it is finite and above 1e-6.
            // Otherwise the prototype's value is used unchecked: occurrence Width 0 with prototype
            // 0.4 gives 0.4, and an occurrence NaN gives the prototype value.
            dto.Width = FirstPositive(occurrence.Width, source.Width);
            dto.Depth = FirstPositive(occurrence.Depth, source.Depth);
            dto.Height = FirstPositive(occurrence.Height, source.Height);
            dto.Length = FirstPositive(occurrence.Length, source.Length);
            dto.Thickness = FirstPositive(occurrence.Thickness, source.Thickness);
            dto.Diameter = FirstPositive(occurrence.Diameter, source.Diameter);
            // ExtrusionDepth uses a non-zero test, so a negative occurrence depth such as -0.5 is
            // kept.
            dto.ExtrusionDepth = FirstNonZero(occurrence.ExtrusionDepth, source.ExtrusionDepth);
            dto.HasSweptDisk = occurrence.HasSweptDisk || source.HasSweptDisk;
            // Both swept-disk endpoints come from whichever side the occurrence's HasSweptDisk
            // flag picks. If the flag is false, the prototype's endpoints are used even when the
            // prototype has no disk, in which case they become zero vectors.
            dto.SweptDiskStart = occurrence.HasSweptDisk ? CloneVector(occurrence.SweptDiskStart) : CloneVector(source.SweptDiskStart);
            dto.SweptDiskEnd = occurrence.HasSweptDisk ? CloneVector(occurrence.SweptDiskEnd) : CloneVector(source.SweptDiskEnd);
            dto.SweptDiskRadius = FirstPositive(occurrence.SweptDiskRadius, source.SweptDiskRadius);

            // An opacity of zero or below on the occurrence falls back to the prototype's opacity.
            dto.SourceOpacity = occurrence.SourceOpacity > 0.0 ? occurrence.SourceOpacity : source.SourceOpacity;
            dto.IsHidden = occurrence.IsHidden;
            // The exclusion state is cleared so the merged element is never carried over as
            // excluded.
            dto.IsPrototypeExcluded = false;
            dto.PrototypeExclusionReason = null;
            dto.Color = occurrence.Color ?? source.Color;
            dto.FacetsJson = FirstText(occurrence.FacetsJson, source.FacetsJson);
            dto.DynamicFacetsJson = FirstText(occurrence.DynamicFacetsJson, source.DynamicFacetsJson);
            // SourceJson reverses the usual order: the prototype's JSON wins, and the occurrence's
            // is used only when the prototype's is blank.
            dto.SourceJson = !string.IsNullOrWhiteSpace(source.SourceJson) ? source.SourceJson : occurrence.SourceJson;

            // Each point list is taken whole from one side, the occurrence's if it is non-empty
            // and the prototype's otherwise. The lists are never mixed point by point. Count is
            // read directly, so both sides' lists must be non-null.
            CopyPoints(occurrence.ProfileOuterLoop.Count > 0 ? occurrence.ProfileOuterLoop : source.ProfileOuterLoop, dto.ProfileOuterLoop);
            CopyNestedPoints(occurrence.ProfileInnerLoops.Count > 0 ? occurrence.ProfileInnerLoops : source.ProfileInnerLoops, dto.ProfileInnerLoops);
            CopyNestedPoints(occurrence.FacetedBrepFaces.Count > 0 ? occurrence.FacetedBrepFaces : source.FacetedBrepFaces, dto.FacetedBrepFaces);

            // Start with source, then let occurrence metadata win.
            foreach (var pair in source.Metadata)
            {
                // Prototype entries are written first so the occurrence loop below overwrites any
                // shared key.
                dto.Metadata[pair.Key] = pair.Value;
            }
            foreach (var pair in occurrence.Metadata)
            {
                dto.Metadata[pair.Key] = pair.Value;
            }

            // The quanelin:* keys are written last, so they overwrite values from either metadata
            // set.
            dto.Metadata["quanelin:id"] = occurrence.Id ?? string.Empty;
            // These entries reflect the merged values, not the occurrence's raw fields.
            dto.Metadata["quanelin:name"] = dto.Name ?? string.Empty;
            dto.Metadata["quanelin:type"] = dto.Type ?? string.Empty;
            dto.Metadata["quanelin:nature"] = dto.Nature ?? string.Empty;
            dto.Metadata["quanelin:productType"] = dto.ProductType ?? string.Empty;
            // The geometry types are recomputed from the chosen JSON, replacing the text picked
            // earlier whenever JSON is present.
            if (dto.PrimaryGeometryJson != null) dto.GeometryType = RhinoGeometryJson.TypeOf(dto.PrimaryGeometryJson);
            if (dto.DisplayGeometryJson != null) dto.DisplayGeometryType = RhinoGeometryJson.TypeOf(dto.DisplayGeometryJson);
            dto.Metadata["quanelin:geometryType"] = dto.GeometryType ?? string.Empty;
            dto.Metadata["quanelin:occurrenceMaterialized"] = "true";
            dto.Metadata["quanelin:prototypeSourceId"] = source.Id ?? string.Empty;
            dto.Metadata["quanelin:prototypeSourceType"] = source.Type ?? string.Empty;

            return dto;
        }

        /// <summary>
        /// A blank occurrence type falls back to the prototype's type. An occurrence type that
        /// normalizes to "generic", "element" or "object" is replaced by the prototype's type only
        /// when the prototype's is not blank. Otherwise the occurrence type stays.
        /// </summary>
        private static string PreferSemanticText(string occurrence, string source)
        {
            if (string.IsNullOrWhiteSpace(occurrence))
            {
                return source;
            }

            var normalized = QuanelinStructuralClassifier.Normalize(occurrence);
            if (normalized == "generic" || normalized == "element" || normalized == "object")
            {
                if (!string.IsNullOrWhiteSpace(source)) return source;
            }
            return occurrence;
        }

        /// <summary>
        /// A "generic" or "unknown" occurrence nature is replaced only when the prototype's nature
        /// normalizes to "structural". Any other prototype nature leaves the occurrence value in
        /// place.
        /// </summary>
        private static string PreferNature(string occurrence, string source)
        {
            if (string.IsNullOrWhiteSpace(occurrence))
            {
                return source;
            }
            var normalized = QuanelinStructuralClassifier.Normalize(occurrence);
            if (normalized == "generic" || normalized == "unknown")
            {
                if (string.Equals(QuanelinStructuralClassifier.Normalize(source), "structural", StringComparison.Ordinal))
                    return source;
            }
            return occurrence;
        }

        private static string FirstText(string first, string second)
        {
            return !string.IsNullOrWhiteSpace(first) ? first : second;
        }

        /// <summary>
        /// The first non-null object is deep-cloned, so the result never shares JSON with its
        /// input. Two nulls give null.
        /// </summary>
        private static JObject CloneFirst(JObject first, JObject second)
        {
            var value = first ?? second;
            return value != null ? (JObject)value.DeepClone() : null;
        }

        /// <summary>
        /// Order of preference: the occurrence's display geometry, then the prototype's primary
        /// geometry when both sides have primary geometry, then the prototype's display geometry,
        /// and otherwise null.
        /// </summary>
        private static JObject CloneOccurrenceDisplayOrPrototype(QuanelinElementDto occurrence, QuanelinElementDto source)
        {
            if (occurrence?.DisplayGeometryJson != null)
            {
                return (JObject)occurrence.DisplayGeometryJson.DeepClone();
            }

            // If the occurrence only has explicit primitive geometry but the prototype has rich primitive geometry
            // (e.g. data/structuralNodes/criteria), use the prototype primitive.
            if (occurrence?.PrimaryGeometryJson != null && source?.PrimaryGeometryJson != null)
            {
                return (JObject)source.PrimaryGeometryJson.DeepClone();
            }

            if (source?.DisplayGeometryJson != null)
            {
                return (JObject)source.DisplayGeometryJson.DeepClone();
            }

            return null;
        }

        /// <summary>
        /// The 1e-6 threshold treats tiny, negative, NaN and infinite values as missing. The
        /// fallback value is returned without any check.
        /// </summary>
        private static double FirstPositive(double first, double second)
        {
            return first > 0.000001 && !double.IsNaN(first) && !double.IsInfinity(first) ? first : second;
        }

        private static double FirstNonZero(double first, double second)
        {
            return Math.Abs(first) > 0.000001 && !double.IsNaN(first) && !double.IsInfinity(first) ? first : second;
        }

        /// <summary>
        /// Always returns a new, non-null vector, so merged elements share no vector instances with
        /// their inputs.
        /// </summary>
        private static QuanelinVector3Dto CloneVector(QuanelinVector3Dto source)
        {
            source = source ?? QuanelinVector3Dto.Zero;
            return new QuanelinVector3Dto { X = source.X, Y = source.Y, Z = source.Z };
        }

        /// <summary>
        /// Points are appended to the target without clearing it first. A null list on either side
        /// copies nothing.
        /// </summary>
        private static void CopyPoints(IList<QuanelinVector3Dto> source, IList<QuanelinVector3Dto> target)
        {
            if (source == null || target == null) return;
            foreach (var point in source) target.Add(CloneVector(point));
        }

        /// <summary>
        /// Each row is cloned into a new list, and a null row becomes an empty list rather than
        /// being skipped.
        /// </summary>
        private static void CopyNestedPoints(IList<List<QuanelinVector3Dto>> source, IList<List<QuanelinVector3Dto>> target)
        {
            if (source == null || target == null) return;
            foreach (var row in source)
            {
                var targetRow = new List<QuanelinVector3Dto>();
                CopyPoints(row, targetRow);
                target.Add(targetRow);
            }
        }
    }
}
