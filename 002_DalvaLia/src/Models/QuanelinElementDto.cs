using System.Collections.Generic;
using System.Drawing;
using Newtonsoft.Json.Linq;

namespace DalvaLia.Models
{
    /// <summary>
    /// Flattened element record carrying identity, mapping, geometry and placement data for the
    /// Rhino import.
    /// </summary>
    internal sealed class QuanelinElementDto
    {
        /// <summary>
        /// Native ElementTwin _id. Persisted so a one-click Push-to-Quanelin can
        /// PATCH the existing element record with the updated geometry instead
        /// of creating a duplicate.
        /// </summary>
        public string Id { get; set; }

        public string Name { get; set; }
        public string Type { get; set; }
        public string Nature { get; set; }
        public string ProductType { get; set; }
        public string ParentId { get; set; }
        public string BuildingId { get; set; }
        public string BuildingName { get; set; }
        public string StoreyId { get; set; }
        public string ConfigId { get; set; }
        public string Hash { get; set; }
        public string MapperConfigVersion { get; set; }
        public bool MapperConfigMatched { get; set; }
        public string MapperConfigSourceRevitCategory { get; set; }
        public string RhinoLayerCategory { get; set; }
        public string RhinoLayerSubCategory { get; set; }
        public string RhinoObjectType { get; set; }
        public string SourceFamilyMappingTypeResolution { get; set; }
        public string SourceFamilyMappingFamily { get; set; }
        public string GeometryType { get; set; }
        /// <summary>
        /// Renderer geometry for compare-overlay display only. Null when the
        /// primary GeometryType already matches Revit's rendered shape (fast
        /// path). Populated with FacetedBrep from a solid-mesh fallback when
        /// Revit's tessellation would otherwise be empty — e.g. PlacementOrigin
        /// shapes whose host element doesn't expose tessellation. The import UI's
        /// _geometryByGuid uses this getter; the QUANELIN ModelElements model still
        /// uses GeometryType unchanged.
        /// </summary>
        public string DisplayGeometryType { get; set; }
        /// <summary>Serialized BuildingTwin geometry descriptor for round-trippable metadata.</summary>
        public JObject PrimaryGeometryJson { get; set; }
        /// <summary>Serialized display geometry descriptor. Null when same as primary.</summary>
        public JObject DisplayGeometryJson { get; set; }
        public bool HasOccurrenceData { get; set; }
        public string OccurrencePrototypeObjectRefId { get; set; }
        public string OccurrenceRootRefId { get; set; }
        public bool IsPrototypeDefinition { get; set; }
        public string PrototypeDefinitionRootId { get; set; }
        public double RotationZRadians { get; set; }
        public double Width { get; set; }
        public double Depth { get; set; }
        public double Height { get; set; }
        public double Length { get; set; }
        public double Thickness { get; set; }
        public double Diameter { get; set; }
        public double ExtrusionDepth { get; set; }
        public bool HasSweptDisk { get; set; }
        public double SweptDiskRadius { get; set; }
        public bool HasHierarchyPlacement { get; set; }
        /// <summary>
        /// True when this element's Revit-asserted parent storey differed from
        /// the IFC-containment storey (e.g. a door in an L1 wall whose
        /// Revit FamilyInstance.Level is L2). The decomposer routed
        /// the element to RevitParentStoreyId instead of the IFC one.
        /// </summary>
        public bool HasRevitFamilyPlacement { get; set; }
        /// <summary>
        /// True when the Revit parent storey for this element matches a known
        /// storey in the export. Controls whether
        /// <see cref="RevitParentStoreyId"/> is a valid group id.
        /// </summary>
        public bool HasRevitParentStorey { get; set; }
        /// <summary>Revit GUID of the element's reported parent storey level.</summary>
        public string RevitParentStoreyId { get; set; }
        /// <summary>Display name of the element's reported parent storey level.</summary>
        public string RevitParentStoreyName { get; set; }
        /// <summary>
        /// Revit FamilyInstance.get_Parameter("Base Offset").AsDouble() in model
        /// feet, captured only when the element's parent storey was overridden.
        /// Diagnostic only — Rhino import doesn't apply this offset.
        /// </summary>
        public double RevitFamilyBaseOffset { get; set; }
        /// <summary>
        /// Each default is a fresh instance, because QuanelinVector3Dto.Zero builds a new object per
        /// read, so elements never share a mutable vector.
        /// </summary>
        public QuanelinVector3Dto Position { get; set; } = QuanelinVector3Dto.Zero;
        public bool HasPlacement { get; set; }
        public bool IsHidden { get; set; }
        public bool IsPrototypeExcluded { get; set; }
        public string PrototypeExclusionReason { get; set; }
        public Color? Color { get; set; }
        /// <summary>
        /// These read-only collections start empty and are filled in place; they are never null.
        /// </summary>
        public List<QuanelinVector3Dto> ProfileOuterLoop { get; } = new List<QuanelinVector3Dto>();
        public List<List<QuanelinVector3Dto>> ProfileInnerLoops { get; } = new List<List<QuanelinVector3Dto>>();
        public List<List<QuanelinVector3Dto>> FacetedBrepFaces { get; } = new List<List<QuanelinVector3Dto>>();
        public QuanelinVector3Dto SweptDiskStart { get; set; } = QuanelinVector3Dto.Zero;
        public QuanelinVector3Dto SweptDiskEnd { get; set; } = QuanelinVector3Dto.Zero;
        public QuanelinVector3Dto HierarchyPlacementOrigin { get; set; } = QuanelinVector3Dto.Zero;
        /// <summary>
        /// The axes default to the world X, Y and Z axes, so an element with no hierarchy placement
        /// keeps an identity frame.
        /// </summary>
        public QuanelinVector3Dto HierarchyPlacementXAxis { get; set; } = new QuanelinVector3Dto { X = 1.0, Y = 0.0, Z = 0.0 };
        public QuanelinVector3Dto HierarchyPlacementYAxis { get; set; } = new QuanelinVector3Dto { X = 0.0, Y = 1.0, Z = 0.0 };
        public QuanelinVector3Dto HierarchyPlacementZAxis { get; set; } = new QuanelinVector3Dto { X = 0.0, Y = 0.0, Z = 1.0 };
        /// <summary>World-space origin of the element's Revit FamilyInstance, parent-storey-local.</summary>
        public QuanelinVector3Dto RevitFamilyPlacementOrigin { get; set; } = QuanelinVector3Dto.Zero;
        /// <summary>World-space Revit elevation of the element's reported parent storey.</summary>
        public QuanelinVector3Dto RevitParentStoreyOrigin { get; set; } = QuanelinVector3Dto.Zero;
        public QuanelinVector3Dto PlacementOrigin { get; set; } = QuanelinVector3Dto.Zero;
        public QuanelinVector3Dto PlacementXAxis { get; set; } = new QuanelinVector3Dto { X = 1.0, Y = 0.0, Z = 0.0 };
        public QuanelinVector3Dto PlacementYAxis { get; set; } = new QuanelinVector3Dto { X = 0.0, Y = 1.0, Z = 0.0 };
        public QuanelinVector3Dto PlacementZAxis { get; set; } = new QuanelinVector3Dto { X = 0.0, Y = 0.0, Z = 1.0 };
        /// <summary>
        /// Opacity defaults to fully opaque when the source gives no value.
        /// </summary>
        public double SourceOpacity { get; set; } = 1.0;
        /// <summary>
        /// Source JSON for the element. Written to the Material metadata
        /// so users can copy the element debug payload from Rhino.
        /// </summary>
        public string SourceJson { get; set; }

        /// <summary>
        /// QUANELIN <c>_facets[]</c> payload (Mesh | Face | Edge arrays) emitted
        /// by QuanelinJsonExporter in v5.2.8. Round-tripped on the
        /// QuanelinFacetsJson user attribute of every imported brep so the
        /// per-element PatchProfileBuilder reconstruction can run in Rhino.
        /// Persist QUANELIN's own array as-is — do NOT re-derive from
        /// Brep.Faces, since v5.2.6's seam-duplication loop is what made
        /// sweep2 collapse to a thread.
        /// </summary>
        public string FacetsJson { get; set; }

        /// <summary>
        /// DynamicGeometry._definition._facets serialized from DataStorage.
        /// Subjects use this for swept/primitive shapes instead of reconstructing
        /// the most invasive geometry from flattened tessellation. Platform
        /// loaders can consume this payload directly with their existing shape
        /// reconstruction code.
        /// </summary>
        public string DynamicFacetsJson { get; set; }
        /// <summary>
        /// Free-form key/value metadata, filled in place; never null.
        /// </summary>
        public Dictionary<string, string> Metadata { get; } = new Dictionary<string, string>();
    }
}
