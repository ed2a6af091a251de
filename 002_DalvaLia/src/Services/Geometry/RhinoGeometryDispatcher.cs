/*
 * Chooses and runs a geometry converter for an element's JSON geometry and returns the resulting
 * Rhino breps. ConvertElement builds one RhinoGeometryConversionContext per element, walks the
 * candidate geometries in preference order, and returns the first candidate that yields any valid
 * brep. Each candidate's type name is normalised, then matched against the converter list in its
 * fixed order, so the first converter that accepts the type handles it. A converter that throws is
 * logged and yields an empty result, which lets the next candidate be tried.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using DalvaLia.Models;
using DalvaLia.Services.Geometry.Converters;
using Rhino;
using Rhino.Geometry;

namespace DalvaLia.Services.Geometry
{
    internal sealed class RhinoGeometryDispatcher
    {
        /// <summary>
        /// Order matters: ConvertGeometry and CanConvertGeometry use the first converter whose
        /// CanConvert accepts the type, so an earlier entry shadows a later one for the same type.
        /// </summary>
        private readonly IList<IRhinoGeometryConverter> _converters;

        public RhinoGeometryDispatcher()
        {
            _converters = new List<IRhinoGeometryConverter>
            {
                new ConstructiveSolidGeometryRhinoConverter(),
                new Extrusion2dRhinoConverter(),
                new ExtrusionRhinoConverter(),
                new Extrusion3dAlongPolylineRhinoConverter(),
                new FacetedBrepRhinoConverter(),
                new SweptDiskRhinoConverter(),
                new GeometryCollectionRhinoConverter(),
                new PolylineRhinoConverter(),
                new Rectangle2dRhinoConverter()
            };
        }

        public bool CanConvert(QuanelinElementDto element)
        {
            if (element == null)
            {
                return false;
            }

            // True if either the primary or the display geometry has a type some converter
            // accepts. It does not check that conversion will produce any brep.
            return CanConvertGeometry(element.PrimaryGeometryJson) || CanConvertGeometry(element.DisplayGeometryJson);
        }

        public bool CanConvertGeometry(JObject geometry)
        {
            if (geometry == null)
            {
                return false;
            }

            string type = NormalizeType(RhinoGeometryJson.TypeOf(geometry));
            return _converters.Any(c => c.CanConvert(type));
        }

        public IList<Brep> ConvertElement(QuanelinElementDto element, RhinoDoc doc)
        {
            // Uses the element's own transform from RhinoGeometryTransform.ForElement.
            return ConvertElement(element, doc, RhinoGeometryTransform.ForElement(element));
        }

        public IList<Brep> ConvertElement(QuanelinElementDto element, RhinoDoc doc, Transform overrideTransform)
        {
            var breps = new List<Brep>();
            if (element == null)
            {
                return breps;
            }

            // Without a document the tolerance is 0.001, which matches the context's own fallback.
            double tol = doc == null ? 0.001 : doc.ModelAbsoluteTolerance;
            var context = new RhinoGeometryConversionContext(element, overrideTransform, tol);

            // The first candidate that produces at least one valid brep wins, and later candidates
            // are not converted. If every candidate fails, the empty list is returned.
            foreach (var g in GetGeometryCandidates(element))
            {
                var converted = ConvertGeometry(context, g);
                if (converted != null && converted.Count > 0)
                {
                    return converted;
                }
            }

            return breps;
        }

        public IList<Brep> ConvertGeometry(RhinoGeometryConversionContext context, JObject geometry)
        {
            var breps = new List<Brep>();
            if (context == null || geometry == null)
            {
                return breps;
            }

            string type = NormalizeType(RhinoGeometryJson.TypeOf(geometry));
            var converter = _converters.FirstOrDefault(c => c.CanConvert(type));
            if (converter == null)
            {
                return breps;
            }

            try
            {
                // The dispatcher itself is passed to the converter along with the context.
                var result = converter.Convert(context, geometry, this);
                // Null breps and breps that fail IsValid are dropped. A converter that produces
                // only invalid output therefore counts as empty, and ConvertElement moves to the
                // next candidate.
                return result == null ? breps : result.Where(b => b != null && b.IsValid).ToList();
            }
            catch (Exception ex)
            {
                // Any exception is logged as a warning with the type and the element's Name, or
                // its Id when Name is null. It then yields an empty list, so the caller carries
                // on.
                QuanelinLogger.Warn("P4D-33389 geometry converter failed. type=" + type + "; element=" + (context.Element != null ? context.Element.Name ?? context.Element.Id : "") + "; error=" + ex.Message);
                return breps;
            }
        }

        public string GetPreferredType(QuanelinElementDto element)
        {
            // Reports the normalised type of the first candidate, in the same order ConvertElement
            // would try them, or an empty string when there is none.
            var first = GetGeometryCandidates(element).FirstOrDefault();
            return first == null ? string.Empty : NormalizeType(RhinoGeometryJson.TypeOf(first));
        }

        private IEnumerable<JObject> GetGeometryCandidates(QuanelinElementDto element)
        {
            if (element == null)
            {
                yield break;
            }

            if (element.PrimaryGeometryJson != null)
            {
                string type = NormalizeType(RhinoGeometryJson.TypeOf(element.PrimaryGeometryJson));
                double depth = RhinoGeometryJson.ReadDouble(element.PrimaryGeometryJson, "value.depth");
                // A normalised extrusion2d whose depth reads as zero (a missing depth also reads
                // as 0.0) has the display geometry tried first, with the primary kept as fallback.
                // The early yield break stops the display copy from being yielded a second time
                // below.
                if (string.Equals(type, "extrusion2d", StringComparison.OrdinalIgnoreCase) && Math.Abs(depth) < 1e-9 && element.DisplayGeometryJson != null)
                {
                    yield return element.DisplayGeometryJson;
                    yield return element.PrimaryGeometryJson;
                    yield break;
                }

                yield return element.PrimaryGeometryJson;
            }

            // ReferenceEquals avoids trying the same JObject twice when primary and display refer
            // to one instance.
            if (element.DisplayGeometryJson != null && !ReferenceEquals(element.DisplayGeometryJson, element.PrimaryGeometryJson))
            {
                yield return element.DisplayGeometryJson;
            }
        }

        private static string NormalizeType(string type)
        {
            // extrusion3d is mapped to extrusion2d, so both names reach the same converter and the
            // zero-depth check in GetGeometryCandidates.
            if (string.Equals(type, "extrusion3d", StringComparison.OrdinalIgnoreCase))
            {
                return "extrusion2d";
            }

            // Null becomes an empty string, so converters' CanConvert never receives null.
            return type ?? string.Empty;
        }
    }
}
