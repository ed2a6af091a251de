/*
 * Rebuilds a faceted solid from a list of faces, turning each face's outer loop into a planar
 * surface in world space and then joining the surfaces.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;

namespace DalvaLia.Services.Geometry.Converters
{
    internal sealed class FacetedBrepRhinoConverter : IRhinoGeometryConverter
    {
        public bool CanConvert(string geometryType)
        {
            return string.Equals(geometryType, "facetedBrep", System.StringComparison.OrdinalIgnoreCase);
        }

        public IList<Brep> Convert(
            RhinoGeometryConversionContext context,
            JObject geometry,
            RhinoGeometryDispatcher dispatcher)
        {
            var breps = new List<Brep>();
            var value = RhinoGeometryJson.ValueOf(geometry) as JObject;
            var faces = value?["faces"] as JArray;
            if (context == null || faces == null) return breps;

            foreach (var face in faces.OfType<JObject>())
            {
                // The outer loop is looked up in three places in turn. A face with none of them,
                // or with fewer than three points, is skipped.
                var loop = RhinoGeometryJson.ReadCurveOrPointLoop(
                    face["outerLoop"] ??
                    face.SelectToken("boundary.outerLoop") ??
                    face.SelectToken("loops[0]"));
                if (loop.Count < 3) continue;
                var planar = RhinoGeometryJson.CreatePlanar(
                    RhinoGeometryJson.ToWorldPoints(context, loop),
                    context.Tolerance);
                if (planar != null && planar.IsValid) breps.Add(planar);
            }

            // Zero or one surface is returned as is, since there is nothing to join.
            if (breps.Count <= 1) return breps;
            var joined = Rhino.Geometry.Brep.JoinBreps(breps, context.Tolerance);
            // If joining returns nothing, the loose surfaces are returned. Faces that do not close
            // up may join into several pieces.
            return joined != null && joined.Length > 0 ? joined.ToList() : breps;
        }
    }
}
