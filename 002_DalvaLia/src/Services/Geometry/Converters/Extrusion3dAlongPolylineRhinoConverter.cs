/*
 * Builds prism solids for a profile extruded along a path. For a beam-like element with at least
 * two path points, CreateBeamPathBreps lays one prism along each path segment, with the profile
 * rotated to face that segment. If that yields nothing, or the element is not beam-like, one prism
 * of the given depth is built instead. ChooseDirection sets that prism's direction from three
 * vectors: the profile normal, the chord from the first to the last path point, and the
 * world-mapped local Z. A negative depth then reverses the result.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using DalvaLia.Models;
using Rhino.Geometry;

namespace DalvaLia.Services.Geometry.Converters
{
    internal sealed class Extrusion3dAlongPolylineRhinoConverter : IRhinoGeometryConverter
    {
        public bool CanConvert(string geometryType)
        {
            return string.Equals(geometryType, "extrusion3dAlongPolyline", System.StringComparison.OrdinalIgnoreCase);
        }

        public IList<Brep> Convert(
            RhinoGeometryConversionContext context,
            JObject geometry,
            RhinoGeometryDispatcher dispatcher)
        {
            var breps = new List<Brep>();
            if (context == null || geometry == null) return breps;

            var profile = RhinoGeometryJson.ReadProfileOuterLoop(geometry);
            if (profile.Count < 3) return breps;

            var worldProfile = RhinoGeometryJson.ToWorldPoints(context, profile);
            RhinoGeometryJson.EnsureClosed(worldProfile, context.Tolerance);

            var value = RhinoGeometryJson.ValueOf(geometry);
            var localPath = RhinoGeometryJson.ReadPointArray(value?.SelectToken("extrusionPath"));
            if (QuanelinStructuralClassifier.IsBeamLike(context.Element)
                && localPath.Count >= 2)
            {
                var pathBreps = CreateBeamPathBreps(context, worldProfile, localPath);
                // An empty result, for example when every segment is shorter than the tolerance,
                // falls through to the depth-based prism.
                if (pathBreps.Count > 0) return pathBreps;
            }

            var depth = RhinoGeometryJson.ReadDouble(geometry, "value.depth");
            // Without a depth there is no fallback solid, even when a path exists.
            if (System.Math.Abs(depth) <= 1e-9) return breps;

            var profileNormal = RhinoGeometryJson.ComputeProfileNormal(worldProfile);
            if (!profileNormal.Unitize()) profileNormal = Rhino.Geometry.Vector3d.Unset;

            // Only the path's end points count here, so a bent path is reduced to its overall
            // chord.
            var pathDirection = Rhino.Geometry.Vector3d.Unset;
            if (localPath.Count >= 2)
            {
                var start = context.TransformPoint(localPath[0]);
                var end = context.TransformPoint(localPath[localPath.Count - 1]);
                pathDirection = end - start;
                if (!pathDirection.Unitize()) pathDirection = Rhino.Geometry.Vector3d.Unset;
            }

            var hierarchyZ = new Rhino.Geometry.Vector3d(0, 0, 1);
            hierarchyZ.Transform(context.WorldTransform);
            if (!hierarchyZ.Unitize()) hierarchyZ = Rhino.Geometry.Vector3d.Unset;

            var direction = ChooseDirection(profileNormal, pathDirection, hierarchyZ);
            if (!direction.IsValid || !direction.Unitize()) return breps;
            if (depth < 0) direction = -direction;

            var brep = RhinoGeometryJson.CreatePrism(worldProfile, direction * System.Math.Abs(depth), context.Tolerance);
            if (brep != null && brep.IsValid) breps.Add(brep);
            return breps;
        }

        private static IList<Brep> CreateBeamPathBreps(
            RhinoGeometryConversionContext context,
            IList<Rhino.Geometry.Point3d> sourceWorldLoop,
            IList<QuanelinVector3Dto> localPath)
        {
            var breps = new List<Brep>();
            if (context == null ||
                sourceWorldLoop == null ||
                sourceWorldLoop.Count < 3 ||
                localPath == null ||
                localPath.Count < 2)
            {
                return breps;
            }

            // Dropping the repeated closing point keeps the vertex average unbiased and rotates
            // each vertex once. EnsureClosed restores closure for each segment.
            var sourceLoop = sourceWorldLoop.ToList();
            if (sourceLoop.Count > 1 &&
                sourceLoop[0].EpsilonEquals(sourceLoop[sourceLoop.Count - 1], context.Tolerance))
            {
                sourceLoop.RemoveAt(sourceLoop.Count - 1);
            }
            if (sourceLoop.Count < 3) return breps;

            var profileNormal = RhinoGeometryJson.ComputeProfileNormal(sourceLoop);
            if (!profileNormal.Unitize()) return breps;

            // The centre is the plain average of the vertices, not the area centroid. It serves as
            // both pivot and anchor for every segment.
            var profileCenter = new Rhino.Geometry.Point3d(
                sourceLoop.Average(p => p.X),
                sourceLoop.Average(p => p.Y),
                sourceLoop.Average(p => p.Z));

            for (var i = 0; i < localPath.Count - 1; i++)
            {
                var start = context.TransformPoint(localPath[i]);
                var end = context.TransformPoint(localPath[i + 1]);
                var direction = end - start;
                var length = direction.Length;
                if (!direction.IsValid || length <= context.Tolerance) continue;
                if (!direction.Unitize()) continue;

                // Each segment rotates the original loop afresh, from the profile normal to its
                // own direction, so rotations do not build up along the path.
                var transform = Rhino.Geometry.Transform.Rotation(
                    profileNormal,
                    direction,
                    profileCenter);
                var segmentLoop = new List<Rhino.Geometry.Point3d>(sourceLoop.Count + 1);
                foreach (var source in sourceLoop)
                {
                    var point = source;
                    point.Transform(transform);
                    segmentLoop.Add(point);
                }
                var transformedCenter = profileCenter;
                transformedCenter.Transform(transform);
                // The shift puts the rotated centre on the segment start, so the prism runs from
                // start to end along the segment.
                var segmentShift = start - transformedCenter;
                for (var s = 0; s < segmentLoop.Count; s++)
                {
                    segmentLoop[s] += segmentShift;
                }
                RhinoGeometryJson.EnsureClosed(segmentLoop, context.Tolerance);

                var brep = RhinoGeometryJson.CreatePrism(
                    segmentLoop,
                    direction * length,
                    context.Tolerance);
                if (brep != null && brep.IsValid) breps.Add(brep);
            }

            return breps;
        }

        private static Rhino.Geometry.Vector3d ChooseDirection(
            Rhino.Geometry.Vector3d profileNormal,
            Rhino.Geometry.Vector3d pathDirection,
            Rhino.Geometry.Vector3d hierarchyZ)
        {
            if (profileNormal.IsValid && pathDirection.IsValid)
            {
                // Example: normal (0,0,1) and path (0.6,0,0.8) give 0.8, so the path is used,
                // turned to agree with the normal. A path of (1,0,0) gives 0, so the normal
                // aligned to local Z is used instead.
                if (System.Math.Abs(Rhino.Geometry.Vector3d.Multiply(profileNormal, pathDirection)) >= 0.75)
                {
                    if (Rhino.Geometry.Vector3d.Multiply(profileNormal, pathDirection) < 0) pathDirection = -pathDirection;
                    return pathDirection;
                }
                return Align(profileNormal, hierarchyZ);
            }
            // If only one vector is valid, that one is taken. If neither is, local Z is used; when
            // it is unset, Convert rejects it.
            if (profileNormal.IsValid) return Align(profileNormal, hierarchyZ);
            if (pathDirection.IsValid) return pathDirection;
            return hierarchyZ;
        }

        private static Rhino.Geometry.Vector3d Align(Rhino.Geometry.Vector3d vector, Rhino.Geometry.Vector3d hint)
        {
            // A zero product or a missing hint leaves the vector unchanged.
            if (vector.IsValid && hint.IsValid && Rhino.Geometry.Vector3d.Multiply(vector, hint) < 0) return -vector;
            return vector;
        }
    }
}
