/*
 * Describes a placement frame as an origin plus three axis vectors. It defaults to the identity
 * frame, and each frame gets its own fresh vector instances.
 */
using System;

namespace DalvaLia.Models
{
    /// <summary>
    /// World placement for a ModelTwin subtree (e.g. scenario BuildingTwin).
    /// Stored alongside schedule elements exported from Revit.
    /// </summary>
    internal sealed class QuanelinPlacementFrameDto
    {
        public QuanelinVector3Dto Origin { get; set; } = QuanelinVector3Dto.Zero;
        public QuanelinVector3Dto XAxis { get; set; } = new QuanelinVector3Dto { X = 1.0, Y = 0.0, Z = 0.0 };
        public QuanelinVector3Dto YAxis { get; set; } = new QuanelinVector3Dto { X = 0.0, Y = 1.0, Z = 0.0 };
        public QuanelinVector3Dto ZAxis { get; set; } = new QuanelinVector3Dto { X = 0.0, Y = 0.0, Z = 1.0 };

        /// <summary>
        /// Compares each of the twelve components with identity using an absolute tolerance of
        /// 0.000001. The axes are not normalized first, so an X axis of (2,0,0) fails, while
        /// (1.0000005,0,0) passes.
        /// </summary>
        public bool IsIdentityLike()
        {
            return Math.Abs(Origin.X) < 0.000001
                && Math.Abs(Origin.Y) < 0.000001
                && Math.Abs(Origin.Z) < 0.000001
                && Math.Abs(XAxis.X - 1.0) < 0.000001
                && Math.Abs(XAxis.Y) < 0.000001
                && Math.Abs(XAxis.Z) < 0.000001
                && Math.Abs(YAxis.X) < 0.000001
                && Math.Abs(YAxis.Y - 1.0) < 0.000001
                && Math.Abs(YAxis.Z) < 0.000001
                && Math.Abs(ZAxis.X) < 0.000001
                && Math.Abs(ZAxis.Y) < 0.000001
                && Math.Abs(ZAxis.Z - 1.0) < 0.000001;
        }
    }
}
