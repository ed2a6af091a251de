/*
 * Extrudes a closed profile into one prism along the profile's normal, turned to agree with the
 * world-mapped local Z. If the profile has no usable normal, local Z itself is the direction. A
 * negative depth reverses the direction, and its magnitude sets the length.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;

namespace DalvaLia.Services.Geometry.Converters
{
    internal sealed class ExtrusionRhinoConverter : IRhinoGeometryConverter
    {
        public bool CanConvert(string geometryType)
        {
            return string.Equals(geometryType, "extrusion", System.StringComparison.OrdinalIgnoreCase);
        }

        public IList<Brep> Convert(
            RhinoGeometryConversionContext context,
            JObject geometry,
            RhinoGeometryDispatcher dispatcher)
        {
            var breps = new List<Brep>();
            if (context == null || geometry == null) return breps;

            var depth = RhinoGeometryJson.ReadDouble(geometry, "value.depth");
            if (System.Math.Abs(depth) <= 1e-9) return breps;

            var localProfile = RhinoGeometryJson.ReadProfileOuterLoop(geometry);
            if (localProfile.Count < 3) return breps;

            var worldProfile = RhinoGeometryJson.ToWorldPoints(context, localProfile);
            RhinoGeometryJson.EnsureClosed(worldProfile, context.Tolerance);

            var hierarchyZ = new Rhino.Geometry.Vector3d(0, 0, 1);
            hierarchyZ.Transform(context.WorldTransform);
            if (!hierarchyZ.Unitize()) hierarchyZ = Rhino.Geometry.Vector3d.Unset;

            var profileNormal = RhinoGeometryJson.ComputeProfileNormal(worldProfile);
            if (!profileNormal.Unitize()) profileNormal = Rhino.Geometry.Vector3d.Unset;

            var direction = profileNormal;
            // If only local Z is unset, the normal keeps whatever sign the loop's winding gives
            // it.
            if (direction.IsValid && hierarchyZ.IsValid)
            {
                if (Rhino.Geometry.Vector3d.Multiply(direction, hierarchyZ) < 0) direction = -direction;
            }
            else if (!direction.IsValid)
            {
                direction = hierarchyZ;
            }
            if (!direction.IsValid || !direction.Unitize()) return breps;
            // Example: with the normal and local Z both up, a depth of -2 gives a prism running 2
            // units downward from the profile.
            if (depth < 0) direction = -direction;

            var brep = RhinoGeometryJson.CreatePrism(worldProfile, direction * System.Math.Abs(depth), context.Tolerance);
            if (brep != null && brep.IsValid) breps.Add(brep);
            return breps;
        }
    }
}
