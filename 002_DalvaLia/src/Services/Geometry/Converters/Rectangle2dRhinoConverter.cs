/*
 * Builds a planar surface in world space from a rectangle, using the loop RectangleLoop makes from
 * the x and y sizes.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;

namespace DalvaLia.Services.Geometry.Converters
{
    internal sealed class Rectangle2dRhinoConverter : IRhinoGeometryConverter
    {
        public bool CanConvert(string geometryType)
        {
            return string.Equals(geometryType, "rectangle2d", System.StringComparison.OrdinalIgnoreCase);
        }

        public IList<Brep> Convert(
            RhinoGeometryConversionContext context,
            JObject geometry,
            RhinoGeometryDispatcher dispatcher)
        {
            var breps = new List<Brep>();
            var x = RhinoGeometryJson.ReadDouble(geometry, "value.x");
            var y = RhinoGeometryJson.ReadDouble(geometry, "value.y");
            var loop = RhinoGeometryJson.RectangleLoop(x, y);
            // The sizes are read before the context is checked. A null context or an empty loop
            // yields no surface.
            if (context == null || loop.Count == 0) return breps;

            var planar = RhinoGeometryJson.CreatePlanar(RhinoGeometryJson.ToWorldPoints(context, loop), context.Tolerance);
            if (planar != null && planar.IsValid) breps.Add(planar);
            return breps;
        }
    }
}
