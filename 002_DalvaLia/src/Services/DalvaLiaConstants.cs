/*
 * Holds the plugin identity, the root layer name and the user-string keys under which generated
 * objects carry QUANELIN metadata. It also defines the two enums for metadata mode and discipline
 * filter. Every key uses the "quanelin:" prefix. Writing and reading code must use the same
 * constant, so changing a key string leaves objects stored under the old string unmatched.
 */
namespace DalvaLia.Services
{
    internal static class DalvaLiaConstants
    {
        public const string PluginName = "DalvaLia";
        /// <summary>
        /// Const values are copied into the code that uses them at compile time, so changing this
        /// version string needs a rebuild of every caller.
        /// </summary>
        public const string PluginVersion = "1.0.0";

        public const string RootLayerName = "QUANELIN";
        /// <summary>
        /// These two aliases point at QuanelinMetadataKeys instead of repeating the strings, so
        /// both names resolve to one value. For example, ElementIdUserStringKey is "quanelin:id".
        /// </summary>
        public const string GeneratedUserStringKey = QuanelinMetadataKeys.Generated;
        public const string ElementIdUserStringKey = QuanelinMetadataKeys.ElementId;
    }

    internal static class QuanelinMetadataKeys
    {
        public const string Generated = "quanelin:generated";
        public const string Plugin = "quanelin:plugin";
        public const string PluginVersion = "quanelin:pluginVersion";
        public const string GeneratedAtUtc = "quanelin:generatedAtUtc";
        public const string MetadataMode = "quanelin:metadataMode";
        public const string MappedPropertyCount = "quanelin:mappedPropertyCount";

        /// <summary>
        /// The keys with the rhino prefix share the quanelin namespace with the element keys below,
        /// so a lookup by prefix alone matches both groups.
        /// </summary>
        public const string RhinoObjectId = "quanelin:rhinoObjectId";
        public const string RhinoObjectName = "quanelin:rhinoObjectName";
        public const string RhinoLayer = "quanelin:rhinoLayer";
        public const string RhinoLayerCategory = "quanelin:rhinoLayerCategory";
        public const string RhinoLayerSubCategory = "quanelin:rhinoLayerSubCategory";
        public const string RhinoMaterial = "quanelin:rhinoMaterial";
        public const string RhinoColor = "quanelin:rhinoColor";

        public const string ProjectId = "quanelin:projectId";
        public const string ProjectName = "quanelin:projectName";
        public const string ScenarioId = "quanelin:scenarioId";
        public const string ScenarioName = "quanelin:scenarioName";
        public const string ModelId = "quanelin:modelId";
        public const string ModelSource = "quanelin:modelSource";
        public const string SourcePath = "quanelin:sourcePath";

        /// <summary>
        /// The element id key is the short "quanelin:id", not "quanelin:elementId", and must stay so to
        /// match stored objects.
        /// </summary>
        public const string ElementId = "quanelin:id";
        public const string ElementName = "quanelin:name";
        public const string ElementType = "quanelin:type";
        public const string Nature = "quanelin:nature";
        public const string Facets = "quanelin:facets";
        public const string DynamicFacets = "quanelin:dynamicFacets";
        public const string ProductType = "quanelin:productType";
        public const string ParentId = "quanelin:parentId";
        public const string BuildingId = "quanelin:buildingId";
        public const string BuildingName = "quanelin:buildingName";
        public const string StoreyId = "quanelin:storeyId";
        public const string ConfigId = "quanelin:configId";
        public const string Hash = "quanelin:hash";
        public const string GeometryType = "quanelin:geometryType";
        public const string ExtrusionDepth = "quanelin:extrusionDepth";
        public const string MapperConfigVersion = "quanelin:mapperConfigVersion";
        public const string SourceJson = "quanelin:sourceJson";
    }

    /// <summary>
    /// IdOnly is the zero member, so an uninitialized field of this type reads as IdOnly.
    /// </summary>
    internal enum QuanelinMetadataMode
    {
        IdOnly,
        MapperConfigExtended
    }

    /// <summary>
    /// All is the zero member, so a default-initialized filter means All.
    /// </summary>
    internal enum QuanelinGenerationDisciplineFilter
    {
        All,
        Spatial,
        Structural,
        Services
    }
}
