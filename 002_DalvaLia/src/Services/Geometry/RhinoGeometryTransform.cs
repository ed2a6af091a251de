/*
 * Builds Rhino transforms that move an element's local geometry into world space. ForElement
 * chooses a frame in order: the hierarchy frame for elements the structural classifier accepts,
 * then the element's own placement frame, then a plain translation by Position. ForHierarchy tries
 * the hierarchy frame for any element and otherwise defers to ForElement. Every frame-based path
 * ends in FromAxes, so all frames share one matrix layout.
 */
using DalvaLia.Models;
using Rhino.Geometry;

namespace DalvaLia.Services.Geometry
{
    /// <summary>
    /// Central placement transform selection for Rhino geometry generation.
    ///
    /// P4D rule:
    /// - Structural candidates prefer exported hierarchy placement.
    /// - Non-structural elements prefer exported element placement.
    /// - Legacy position remains a fallback.
    /// </summary>
    internal static class RhinoGeometryTransform
    {
        public static Transform ForElement(QuanelinElementDto element)
        {
            // A null element yields the identity, which leaves geometry where it was built.
            if (element == null)
            {
                return Transform.Identity;
            }

            // Both conditions must hold, so a non-structural element that has a hierarchy frame
            // still falls through to its element placement.
            if (QuanelinStructuralClassifier.IsStructuralCandidate(element) &&
                element.HasHierarchyPlacement)
            {
                return FromAxes(
                    element.HierarchyPlacementOrigin,
                    element.HierarchyPlacementXAxis,
                    element.HierarchyPlacementYAxis,
                    element.HierarchyPlacementZAxis);
            }

            if (element.HasPlacement)
            {
                return FromAxes(
                    element.PlacementOrigin,
                    element.PlacementXAxis,
                    element.PlacementYAxis,
                    element.PlacementZAxis);
            }

            // A null Position becomes the zero vector, so the result is then a zero translation,
            // the same as identity.
            var position = element.Position ?? QuanelinVector3Dto.Zero;
            return Transform.Translation(position.X, position.Y, position.Z);
        }

        public static Transform ForHierarchy(QuanelinElementDto element)
        {
            if (element == null)
            {
                return Transform.Identity;
            }

            if (element.HasHierarchyPlacement)
            {
                return FromAxes(
                    element.HierarchyPlacementOrigin,
                    element.HierarchyPlacementXAxis,
                    element.HierarchyPlacementYAxis,
                    element.HierarchyPlacementZAxis);
            }

            return ForElement(element);
        }

        public static Transform FromFrame(QuanelinPlacementFrameDto frame)
        {
            if (frame == null)
            {
                return Transform.Identity;
            }

            return FromAxes(frame.Origin, frame.XAxis, frame.YAxis, frame.ZAxis);
        }

        public static Transform FromAxes(
            QuanelinVector3Dto origin,
            QuanelinVector3Dto x,
            QuanelinVector3Dto y,
            QuanelinVector3Dto z)
        {
            // Null inputs become the world origin and world unit axes, so four nulls produce the
            // identity matrix.
            origin = origin ?? QuanelinVector3Dto.Zero;
            x = x ?? new QuanelinVector3Dto { X = 1.0, Y = 0.0, Z = 0.0 };
            y = y ?? new QuanelinVector3Dto { X = 0.0, Y = 1.0, Z = 0.0 };
            z = z ?? new QuanelinVector3Dto { X = 0.0, Y = 0.0, Z = 1.0 };

            var transform = Transform.Identity;

            // Each axis fills one column and the origin fills the last column, so local point
            // (a,b,c) maps to origin + a*x + b*y + c*z. For example, with origin (10,0,0), x
            // (0,1,0) and y (-1,0,0), local (1,0,0) lands at (10,1,0). Axes are not normalized or
            // orthogonalized, so their lengths and angles pass straight into the matrix.
            transform.M00 = x.X;
            transform.M01 = y.X;
            transform.M02 = z.X;
            transform.M03 = origin.X;

            transform.M10 = x.Y;
            transform.M11 = y.Y;
            transform.M12 = z.Y;
            transform.M13 = origin.Y;

            transform.M20 = x.Z;
            transform.M21 = y.Z;
            transform.M22 = z.Z;
            transform.M23 = origin.Z;

            // The bottom row is written explicitly, which keeps the matrix affine whatever
            // Identity held.
            transform.M30 = 0.0;
            transform.M31 = 0.0;
            transform.M32 = 0.0;
            transform.M33 = 1.0;

            return transform;
        }

        public static Transform Translation(QuanelinVector3Dto offset)
        {
            // A null offset gives the identity rather than a translation.
            if (offset == null)
            {
                return Transform.Identity;
            }

            return Transform.Translation(offset.X, offset.Y, offset.Z);
        }
    }
}
