/*
 * Creates Rhino geometry for a site element from its primary, then display, polyline JSON. Each
 * candidate is read into world points with consecutive duplicates removed and a closure decision
 * made. A closed outline tries a planar surface first. Otherwise, or on failure, a polyline curve
 * is used. When neither JSON yields usable geometry, the element goes through the general
 * dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using DalvaLia.Models;
using Rhino.Geometry;
using Rhino;

namespace DalvaLia.Services.Geometry
{
    internal static class RhinoSiteGeometryService
    {
        public static IList<GeometryBase> Create(QuanelinElementDto element, RhinoDoc doc, RhinoGeometryDispatcher dispatcher)
        {
            // Without a document, a fixed tolerance of 0.001 is used.
            double tol = doc == null ? 0.001 : doc.ModelAbsoluteTolerance;
            foreach (var geometry in new[] { element.PrimaryGeometryJson, element.DisplayGeometryJson })
            {
                bool closed;
                List<Point3d> outline = ReadOutline(element, geometry, tol, out closed);
                if (outline.Count < 2)
                {
                    continue;
                }

                // The count is taken after ReadOutline has applied its closing step.
                if (closed && outline.Count >= 4)
                {
                    try
                    {
                        var planar = RhinoGeometryJson.CreatePlanar(outline, tol);
                        if (planar != null && planar.IsValid) return new List<GeometryBase> { planar };
                        // An invalid surface is disposed, and the boundary curve is tried instead.
                        planar?.Dispose();
                    }
                    catch (Exception ex)
                    {
                        QuanelinLogger.Warn("[P4D-33751][SiteOutline] Surface creation failed; retaining boundary curve. id=" + element.Id + "; error=" + ex.Message);
                    }
                }

                var curve = new PolylineCurve(outline);
                if (curve.IsValid) return new List<GeometryBase> { curve };
                curve.Dispose();
            }

            return dispatcher.ConvertElement(element, doc).Cast<GeometryBase>().ToList();
        }

        internal static List<Point3d> ReadOutline(QuanelinElementDto element, JObject geometry, double tolerance, out bool closed)
        {
            closed = false;
            string type = RhinoGeometryJson.TypeOf(geometry);
            if (!string.Equals(type, "polyline", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(type, "polyline2d", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(type, "polyline3d", StringComparison.OrdinalIgnoreCase))
            {
                return new List<Point3d>();
            }

            List<QuanelinVector3Dto> loop = RhinoGeometryJson.ReadCurveOrPointLoop(geometry);
            var context = new RhinoGeometryConversionContext(element, RhinoGeometryTransform.ForElement(element), tolerance);
            List<Point3d> points = RhinoGeometryJson.ToWorldPoints(context, loop);
            // A single invalid point rejects the whole outline. The empty list makes Create move
            // on to the next geometry.
            if (points.Any(p => !p.IsValid)) return new List<Point3d>();

            // Walks backwards so RemoveAt never shifts indices that are still to be checked. For
            // example, A,A,B,B,C becomes A,B,C.
            for (int i = points.Count - 1; i > 0; i--)
            {
                if (points[i].EpsilonEquals(points[i - 1], tolerance)) points.RemoveAt(i);
            }
            if (points.Count < 2) return points;

            bool? declared = ReadClosed(geometry);
            // The outline is closed if its ends already coincide. It is also closed when it has
            // three or more points, is in a site context and closure is not explicitly declared
            // false. A declared true outside a site context does not close it.
            closed = points[0].EpsilonEquals(points[points.Count - 1], tolerance) ||
                   (points.Count >= 3 && declared != false && QuanelinSpatialVisibilityRules.IsSiteContext(element));
            if (closed) RhinoGeometryJson.EnsureClosed(points, tolerance);
            return points;
        }

        /// <summary>
        /// Checks the nested "value" keys before the top-level ones. The first token that is
        /// boolean, or whose text parses as one, wins, and unparsable values such as "1" are
        /// skipped.
        /// </summary>
        private static bool? ReadClosed(JObject geometry)
        {
            foreach (string path in new[] { "value.closed", "value.isClosed", "closed", "isClosed" })
            {
                JToken token = geometry.SelectToken(path);
                if (token == null) continue;
                if (token.Type == JTokenType.Boolean) return token.Value<bool>();
                bool parsed;
                if (bool.TryParse(token.ToString(), out parsed)) return parsed;
            }
            return null;
        }
    }
}
