/*
 * Expands a collection of template geometries placed by translations. Each template is converted
 * through the dispatcher once for each translation listed under its name in instances. Each
 * conversion gets a child context whose world transform includes that shift, so a template can be
 * any geometry the dispatcher handles, collections included. All valid results go into one list.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using DalvaLia.Models;
using Rhino.Geometry;

namespace DalvaLia.Services.Geometry.Converters
{
    internal sealed class GeometryCollectionRhinoConverter : IRhinoGeometryConverter
    {
        public bool CanConvert(string geometryType)
        {
            return string.Equals(geometryType, "geometryCollection", System.StringComparison.OrdinalIgnoreCase);
        }

        public IList<Brep> Convert(
            RhinoGeometryConversionContext context,
            JObject geometry,
            RhinoGeometryDispatcher dispatcher)
        {
            var breps = new List<Brep>();
            if (context == null || geometry == null || dispatcher == null) return breps;

            var value = RhinoGeometryJson.ValueOf(geometry) as JObject;
            var templateSet = value?["templates"] as JObject;
            var instances = value?["instances"] as JObject;
            if (templateSet == null) return breps;

            foreach (var template in templateSet.Properties())
            {
                var templateGeometry = template.Value as JObject;
                if (templateGeometry == null) continue;

                var translations = new List<QuanelinVector3Dto>();
                // A template missing from instances, or with an empty list, is still converted
                // once at zero offset.
                var templateInstances = instances == null ? null : instances[template.Name] as JArray;
                if (templateInstances != null)
                {
                    foreach (var token in templateInstances)
                    {
                        // Each entry adds one placement, read with zero defaults.
                        var translation = RhinoGeometryJson.ReadVector(token, 0, 0, 0);
                        translations.Add(translation);
                    }
                }

                if (translations.Count == 0) translations.Add(QuanelinVector3Dto.Zero);
                foreach (var shift in translations)
                {
                    var localTransform = RhinoGeometryTransform.Translation(shift);
                    // The translation is applied first, in the template's local frame, and the
                    // parent world transform after it. For example, a shift of (5,0,0) under a 90
                    // degree rotation about Z ends up along world Y.
                    var worldTransform = context.WorldTransform * localTransform;
                    var childContext = context.WithTransform(worldTransform);
                    var converted = dispatcher.ConvertGeometry(childContext, templateGeometry);
                    if (converted != null) breps.AddRange(converted.Where(b => b != null && b.IsValid));
                }
            }
            return breps;
        }
    }
}
