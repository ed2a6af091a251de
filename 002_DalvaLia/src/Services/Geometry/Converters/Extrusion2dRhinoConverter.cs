/*
 * Turns an extrusion profile with a depth into one prism solid in world space. For column-like
 * elements, the depth is first raised to the largest of three values: the primary depth, the depth
 * of a display extrusion and the element height. The sign of the primary depth is kept. The outer
 * profile loop is mapped to world points and closed, ResolveDirection picks the extrusion
 * direction, and CreatePrism builds the solid. Unless the source direction is preserved,
 * ResolveDirection may reverse the direction to point upward and report a flip. Convert then moves
 * the profile back by the offset, so the solid fills the same space.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using DalvaLia.Models;
using Rhino.Geometry;

namespace DalvaLia.Services.Geometry.Converters
{
    internal sealed class Extrusion2dRhinoConverter : IRhinoGeometryConverter
    {
        public bool CanConvert(string geometryType)
        {
            return string.Equals(geometryType, "extrusion2d", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(geometryType, "extrusion3d", System.StringComparison.OrdinalIgnoreCase);
        }

        public IList<Brep> Convert(
            RhinoGeometryConversionContext context,
            JObject geometry,
            RhinoGeometryDispatcher dispatcher)
        {
            var breps = new List<Brep>();
            if (context == null || geometry == null) return breps;

            var depth = RhinoGeometryJson.ReadDouble(geometry, "value.depth");
            // The column step only ever raises the depth, never lowers it. The profile and
            // transform stay those of the primary geometry.
            if (context.Element != null &&
                QuanelinStructuralClassifier.IsColumnLike(context.Element))
            {
                var primaryDepth = System.Math.Abs(depth);
                var displayDepth = 0.0;
                if (context.Element.DisplayGeometryJson != null)
                {
                    var displayType = RhinoGeometryJson.TypeOf(context.Element.DisplayGeometryJson);
                    if (string.Equals(displayType, "extrusion2d", System.StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(displayType, "extrusion3d", System.StringComparison.OrdinalIgnoreCase))
                    {
                        displayDepth = System.Math.Abs(
                            RhinoGeometryJson.ReadDouble(
                                context.Element.DisplayGeometryJson,
                                "value.depth"));
                    }
                }

                var explicitDepth = System.Math.Abs(context.Element.Height);
                // Example: a primary depth of -3.0, a display depth of 3.2 and a height of 0 give
                // resolvedDepth 3.2, so depth becomes -3.2. If all three were 3.0, nothing would
                // change and nothing would be logged.
                var resolvedDepth = System.Math.Max(primaryDepth, System.Math.Max(displayDepth, explicitDepth));
                if (resolvedDepth > primaryDepth + 1e-9)
                {
                    depth = depth < 0.0 ? -resolvedDepth : resolvedDepth;
                    QuanelinLogger.Info(string.Format(
                        System.Globalization.CultureInfo.InvariantCulture,
                        "[P4D-33389][ColumnHeight] name={0}; primaryDepth={1:0.######}; displayDepth={2:0.######}; explicitHeight={3:0.######}; resolvedDepth={4:0.######}; profileAndTransform=primary-preserved",
                        context.Element.Name ?? context.Element.Id ?? string.Empty,
                        primaryDepth,
                        displayDepth,
                        explicitDepth,
                        resolvedDepth));
                }
            }

            if (System.Math.Abs(depth) < 1e-9) return breps;

            var localProfile = RhinoGeometryJson.ReadProfileOuterLoop(geometry);
            if (localProfile.Count < 3) return breps;

            // Setting local Z to zero puts every profile point in the local XY plane before the
            // world transform. When the source direction is preserved, local Z offsets are kept.
            if (!context.PreserveSourceExtrusionDirection)
            {
                foreach (var p in localProfile) p.Z = 0;
            }

            var points = RhinoGeometryJson.ToWorldPoints(context, localProfile);
            RhinoGeometryJson.EnsureClosed(points, context.Tolerance);
            // A closed triangle with its start repeated has four points, so a loop with fewer
            // points cannot bound a face.
            if (points.Count < 4) return breps;

            var local = new Rhino.Geometry.Vector3d(0, 0, 1);
            local.Transform(context.WorldTransform);
            if (!local.Unitize()) local = Rhino.Geometry.Vector3d.ZAxis;
            var primary = ResolveDirection(context, points, local, depth, out var flipped);
            if (!primary.Unitize()) return breps;
            var offset = primary * System.Math.Abs(depth);
            // Example: a profile at z 0, a local Z pointing down and a depth of 3. The direction
            // becomes up, the points shift to z -3, and the prism spans -3 to 0, the space a
            // downward extrusion would fill.
            if (flipped && !context.PreserveSourceExtrusionDirection)
            {
                var shift = -offset;
                for (int i = 0; i < points.Count; i++) points[i] += shift;
            }
            var brep = RhinoGeometryJson.CreatePrism(points, offset, context.Tolerance);
            if (brep != null && brep.IsValid) breps.Add(brep);
            return breps;
        }

        private static Rhino.Geometry.Vector3d ResolveDirection(
            RhinoGeometryConversionContext context,
            IList<Rhino.Geometry.Point3d> worldProfile,
            Rhino.Geometry.Vector3d transformedLocalZ,
            double depth,
            out bool flipped)
        {
            flipped = false;
            // In this branch, the sign of depth alone sets the direction and flipped stays false,
            // so Convert never shifts the profile.
            if (context.PreserveSourceExtrusionDirection)
            {
                return depth < 0.0 ? -transformedLocalZ : transformedLocalZ;
            }

            var localZDot = Rhino.Geometry.Vector3d.Multiply(
                transformedLocalZ,
                Rhino.Geometry.Vector3d.ZAxis);
            // Both vectors are unit length, so the product is the cosine to world Z. For example,
            // a product of -0.8 means a mostly vertical local Z that points down, so it is
            // reversed.
            if (System.Math.Abs(localZDot) > 0.35)
            {
                if (localZDot < 0)
                {
                    flipped = true;
                    return -transformedLocalZ;
                }
                return transformedLocalZ;
            }

            // For a steeply tilted local Z, the profile's own normal is used. It is first turned
            // to agree with local Z.
            var normal = RhinoGeometryJson.ComputeProfileNormal(worldProfile);
            if (!normal.Unitize()) normal = transformedLocalZ;
            if (Rhino.Geometry.Vector3d.Multiply(normal, transformedLocalZ) < 0)
            {
                normal = -normal;
            }
            // Normals that dip only slightly below horizontal, with a product between -0.1 and 0,
            // are kept as they are.
            if (Rhino.Geometry.Vector3d.Multiply(normal, Rhino.Geometry.Vector3d.ZAxis) < -0.1)
            {
                normal = -normal;
                // Only this reversal turns the normal against local Z.
                flipped = true;
            }
            return normal;
        }
    }
}
