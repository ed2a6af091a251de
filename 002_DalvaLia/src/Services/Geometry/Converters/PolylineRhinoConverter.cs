/*
 * Turns a closed polyline into a planar surface in world space.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;

namespace DalvaLia.Services.Geometry.Converters
{
    internal sealed class PolylineRhinoConverter : IRhinoGeometryConverter
    {
        public bool CanConvert(string geometryType)
        {
            return string.Equals(geometryType, "polyline2d", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(geometryType, "polyline3d", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(geometryType, "polyline", System.StringComparison.OrdinalIgnoreCase);
        }

        public IList<Brep> Convert(
            RhinoGeometryConversionContext context,
            JObject geometry,
            RhinoGeometryDispatcher dispatcher)
        {
            var breps = new List<Brep>();
            if (context == null || geometry == null) return breps;

            var loop = RhinoGeometryJson.ReadCurveOrPointLoop(geometry);
            if (loop.Count < 3) return breps;
            var worldPoints = RhinoGeometryJson.ToWorldPoints(context, loop);
            // Closure is checked after the world transform, within tolerance. An open polyline
            // yields no surface and is not closed automatically.
            if (!worldPoints[0].EpsilonEquals(worldPoints[worldPoints.Count - 1], context.Tolerance)) return breps;

            var planar = RhinoGeometryJson.CreatePlanar(worldPoints, context.Tolerance);
            if (planar != null && planar.IsValid) breps.Add(planar);
            return breps;
        }
    }
}
