/*
 * Approximates a swept disk as a chain of capped cylinders, one for each segment of its directrix.
 * The directrix points come from ReadDirectrixPoints, or failing that, from a pair of start and
 * end points. Each segment is mapped to world space and gets a circle of the given radius on a
 * plane perpendicular to it, built by BuildPerpendicularPlane. The cylinders are returned as
 * separate solids.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using DalvaLia.Models;
using Rhino.Geometry;

namespace DalvaLia.Services.Geometry.Converters
{
    internal sealed class SweptDiskRhinoConverter : IRhinoGeometryConverter
    {
        public bool CanConvert(string geometryType)
        {
            return string.Equals(geometryType, "sweptDisk", System.StringComparison.OrdinalIgnoreCase);
        }

        public IList<Brep> Convert(
            RhinoGeometryConversionContext context,
            JObject geometry,
            RhinoGeometryDispatcher dispatcher)
        {
            var breps = new List<Brep>();
            if (context == null || geometry == null) return breps;

            var radius = RhinoGeometryJson.ReadDouble(geometry, "value.radius");
            // A zero or negative radius yields no solid.
            if (radius <= 1e-9) return breps;

            var directrixPoints = RhinoGeometryJson.ReadDirectrixPoints(geometry);
            if (directrixPoints.Count < 2)
            {
                var value = RhinoGeometryJson.ValueOf(geometry) as JObject;
                // Either key spelling is accepted, with the longer name tried first.
                var start = value == null ? null : (value["startPoint"] ?? value["start"]);
                var end = value == null ? null : (value["endPoint"] ?? value["end"]);
                if (start != null && end != null)
                {
                    directrixPoints.Add(RhinoGeometryJson.ReadVector(start, 0, 0, 0));
                    directrixPoints.Add(RhinoGeometryJson.ReadVector(end, 0, 0, 0));
                }
            }
            if (directrixPoints.Count < 2) return breps;

            for (var i = 0; i < directrixPoints.Count - 1; i++)
            {
                var start = context.TransformPoint(directrixPoints[i]);
                var end = context.TransformPoint(directrixPoints[i + 1]);
                var direction = end - start;
                var length = direction.Length;
                // Repeated points give zero-length segments, which are skipped while the other
                // segments still yield cylinders.
                if (length <= 1e-9) continue;
                direction.Unitize();

                var plane = BuildPerpendicularPlane(start, direction);
                var circle = new Circle(plane, radius);
                var cylinder = new Cylinder(circle, length);
                // Both ends are capped, so each cylinder is a closed solid.
                var brep = cylinder.ToBrep(true, true);
                if (brep != null && brep.IsValid) breps.Add(brep);
            }

            return breps;
        }

        private static Plane BuildPerpendicularPlane(Point3d origin, Vector3d zAxis)
        {
            // Crossing a reference axis with the segment direction gives an x axis perpendicular
            // to it. Y replaces X as the reference when the product with X exceeds 0.95, where the
            // cross product would be near zero. The y axis completes a frame whose normal is the
            // segment direction, so the cylinder runs along the segment. Example: direction
            // (1,0,0) picks Y, giving x (0,0,-1) and y (0,1,0).
            var xAxis = Vector3d.CrossProduct(System.Math.Abs(Rhino.Geometry.Vector3d.Multiply(zAxis, Vector3d.XAxis)) > 0.95 ? Vector3d.YAxis : Vector3d.XAxis, zAxis);
            if (!xAxis.Unitize()) xAxis = Vector3d.XAxis;
            var yAxis = Vector3d.CrossProduct(zAxis, xAxis);
            if (!yAxis.Unitize()) yAxis = Vector3d.YAxis;
            return new Plane(origin, xAxis, yAxis);
        }
    }
}
