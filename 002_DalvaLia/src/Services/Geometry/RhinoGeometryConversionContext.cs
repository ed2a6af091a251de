/*
 * Carries the per-element settings that geometry converters share: the source element, the
 * transform into world space, a modelling tolerance, and a flag derived from the element's type,
 * product type and name text. Points and vectors read from JSON pass through TransformPoint or
 * TransformVector, so each caller applies the same WorldTransform.
 */
using Newtonsoft.Json.Linq;
using DalvaLia.Models;
using Rhino;
using Rhino.Geometry;

namespace DalvaLia.Services.Geometry
{
    internal sealed class RhinoGeometryConversionContext
    {
        public QuanelinElementDto Element { get; private set; }
        public Transform WorldTransform { get; private set; }
        public double Tolerance { get; private set; }
        public bool PreserveSourceExtrusionDirection { get; private set; }

        public RhinoGeometryConversionContext(QuanelinElementDto element, Transform worldTransform, double tolerance)
        {
            Element = element;
            WorldTransform = worldTransform;
            // A zero, negative or NaN tolerance fails the > 0 test and falls back to 0.001, so
            // later Rhino calls always get a positive tolerance.
            Tolerance = tolerance > 0 ? tolerance : 0.001;
            PreserveSourceExtrusionDirection = IsSourceDirectionSensitive(element);
        }

        /// <summary>
        /// Builds a new context rather than changing this one. The tolerance and the direction flag
        /// carry over because the constructor derives them again from the same element and
        /// tolerance.
        /// </summary>
        public RhinoGeometryConversionContext WithTransform(Transform transform)
        {
            return new RhinoGeometryConversionContext(Element, transform, Tolerance);
        }

        public Point3d TransformPoint(QuanelinVector3Dto source)
        {
            // A null source maps to (0,0,0) before transforming, so the result is the transform's
            // image of the origin and no exception is thrown.
            var pt = new Point3d(
                source == null ? 0.0 : source.X,
                source == null ? 0.0 : source.Y,
                source == null ? 0.0 : source.Z);
            pt.Transform(WorldTransform);
            return pt;
        }

        public Vector3d TransformVector(QuanelinVector3Dto source)
        {
            var v = new Vector3d(
                source == null ? 0.0 : source.X,
                source == null ? 0.0 : source.Y,
                source == null ? 0.0 : source.Z);
            v.Transform(WorldTransform);
            return v;
        }

        private static bool IsSourceDirectionSensitive(QuanelinElementDto element)
        {
            if (element == null)
            {
                return false;
            }

            // The match is a lower-case substring test over the three fields joined with spaces.
            // For example, a product type of "Pitched Roof" becomes "pitched roof" and sets the
            // flag.
            var text = string.Format("{0} {1} {2}", element.Type, element.ProductType, element.Name).ToLowerInvariant();
            return text.Contains("roof") || text.Contains("warehouse") || text.Contains("pitched");
        }
    }
}
