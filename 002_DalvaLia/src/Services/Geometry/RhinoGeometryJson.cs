/*
 * Reads loosely structured geometry JSON into point lists and builds Rhino breps from point loops.
 * The readers accept several input shapes: numbers or numeric strings, values wrapped in objects,
 * lower- or uppercase coordinate keys, and point arrays under different keys. Missing data reads
 * as 0.0 or an empty list instead of throwing. Curves made of arc and polyline segments are
 * sampled into point loops. ToWorldPoints maps read points through a context's transform, and
 * CreatePrism and CreatePlanar build breps from such loops after closing them with EnsureClosed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Newtonsoft.Json.Linq;
using DalvaLia.Models;
using Rhino.Geometry;

namespace DalvaLia.Services.Geometry
{
    internal static class RhinoGeometryJson
    {
        public static string TypeOf(JObject geometry)
        {
            // The type text is returned as stored, without case normalisation; callers here
            // lower-case it or compare ignoring case.
            return geometry == null || geometry["type"] == null ? string.Empty : geometry["type"].ToString();
        }

        public static JToken ValueOf(JObject geometry)
        {
            return geometry == null ? null : geometry["value"];
        }

        public static double ReadDouble(JToken token, params string[] paths)
        {
            if (token == null)
            {
                return 0.0;
            }

            // Each path is a SelectToken path, tried in order, and the first that yields a number
            // wins. For example, ReadDouble(obj, "value.x", "x") reads value.x when present and
            // otherwise a top-level x. A stored 0.0 cannot be told apart from a missing value.
            foreach (var path in paths ?? new string[0])
            {
                JToken value = token.SelectToken(path);
                if (value == null || value.Type == JTokenType.Null)
                {
                    continue;
                }

                if (value.Type == JTokenType.Float || value.Type == JTokenType.Integer)
                {
                    return value.Value<double>();
                }

                // Wrapped quantities are unwrapped by checking value, Value, magnitude and number,
                // in that order. For example, {"value": "2.5"} has its string parsed with the
                // invariant culture, giving 2.5.
                var obj = value as JObject;
                if (obj != null)
                {
                    string[] nested = new[] { "value", "Value", "magnitude", "number" };
                    foreach (var name in nested)
                    {
                        JToken nestedValue = obj[name];
                        if (nestedValue != null && nestedValue.Type != JTokenType.Null)
                        {
                            if (nestedValue.Type == JTokenType.Float || nestedValue.Type == JTokenType.Integer)
                            {
                                return nestedValue.Value<double>();
                            }

                            double nestedParsed;
                            if (double.TryParse(nestedValue.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out nestedParsed))
                            {
                                return nestedParsed;
                            }
                        }
                    }
                }

                // Parsing uses the invariant culture, so a decimal point is read the same way
                // under any machine locale. An object with no usable nested field serialises to
                // JSON text, fails to parse, and the next path is tried.
                double parsed;
                if (double.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                {
                    return parsed;
                }
            }

            return 0.0;
        }

        /// <summary>
        /// Non-object tokens, including arrays and null, yield the three defaults.
        /// </summary>
        public static QuanelinVector3Dto ReadVector(JToken token, double defaultX = 0, double defaultY = 0, double defaultZ = 0)
        {
            var obj = token as JObject;
            if (obj == null)
            {
                return new QuanelinVector3Dto { X = defaultX, Y = defaultY, Z = defaultZ };
            }

            // Lowercase x/y/z are read first, then uppercase X/Y/Z.
            if (obj["x"] == null && obj["X"] == null)
            {
                // When neither x nor X exists, a nested value object is read instead. For example,
                // {"value":{"x":1,"y":2}} reads as (1, 2, defaultZ).
                var nested = obj["value"] as JObject;
                if (nested != null)
                {
                    obj = nested;
                }
            }

            // Each component falls back to its own default when missing or unparsable, so a
            // partial point such as {"x":3} becomes (3, defaultY, defaultZ).
            return new QuanelinVector3Dto
            {
                X = ReadScalar(obj["x"] ?? obj["X"], defaultX),
                Y = ReadScalar(obj["y"] ?? obj["Y"], defaultY),
                Z = ReadScalar(obj["z"] ?? obj["Z"], defaultZ)
            };
        }

        private static double ReadScalar(JToken token, double fallback)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return fallback;
            }

            if (token.Type == JTokenType.Float || token.Type == JTokenType.Integer)
            {
                return token.Value<double>();
            }

            double parsed;
            return double.TryParse(token.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) ? parsed : fallback;
        }

        public static List<QuanelinVector3Dto> ReadPointArray(JToken token)
        {
            var points = new List<QuanelinVector3Dto>();
            var array = token as JArray;
            if (array == null)
            {
                var obj = token as JObject;
                // Non-array input is searched for an array under value, then points, then
                // vertices, and after that inside a value object under points, vertices, then
                // value.
                array = (obj == null ? null : obj["value"] as JArray) ?? (obj == null ? null : obj["points"] as JArray) ?? (obj == null ? null : obj["vertices"] as JArray);
                if (array == null && obj != null)
                {
                    var wrapped = obj["value"] as JObject;
                    if (wrapped != null)
                    {
                        array = (wrapped["points"] as JArray) ?? (wrapped["vertices"] as JArray) ?? (wrapped["value"] as JArray);
                    }
                }
            }

            if (array == null)
            {
                return points;
            }

            // Items that are not JSON objects are skipped, so a bare coordinate array such as
            // [1,2,3] adds no point.
            foreach (var item in array)
            {
                var obj = item as JObject;
                if (obj != null)
                {
                    points.Add(ReadVector(obj));
                }
            }
            return points;
        }

        public static List<QuanelinVector3Dto> ReadProfileOuterLoop(JObject geometry)
        {
            JToken value = ValueOf(geometry);
            if (value == null)
            {
                return new List<QuanelinVector3Dto>();
            }

            // Unlike the inner loops below, the outer loop is not filtered by point count.
            return ReadCurveOrPointLoop(value.SelectToken("profile.outerLoop"));
        }

        public static List<List<QuanelinVector3Dto>> ReadProfileInnerLoops(JObject geometry)
        {
            var loops = new List<List<QuanelinVector3Dto>>();
            JArray loopTokens = ValueOf(geometry) == null ? null : ValueOf(geometry).SelectToken("profile.innerLoops") as JArray;
            if (loopTokens == null)
            {
                return loops;
            }

            foreach (var token in loopTokens)
            {
                var loop = ReadCurveOrPointLoop(token);
                // Inner loops with fewer than three points cannot enclose an area and are dropped.
                if (loop.Count >= 3)
                {
                    loops.Add(loop);
                }
            }
            return loops;
        }

        public static List<QuanelinVector3Dto> ReadCurveOrPointLoop(JToken token)
        {
            if (token == null)
            {
                return new List<QuanelinVector3Dto>();
            }

            if (token.Type == JTokenType.Array)
            {
                var array = (JArray)token;
                // An array counts as plain points when it is empty or its first element has an x
                // or X key; otherwise it is sampled as a list of curve segments. Only the first
                // element is inspected.
                if (array.Count == 0 || array[0] is JObject && (((JObject)array[0])["x"] != null || ((JObject)array[0])["X"] != null))
                {
                    return ReadPointArray(array);
                }

                return SampleCompositeCurve(array);
            }

            var obj = token as JObject;
            if (obj == null)
            {
                return new List<QuanelinVector3Dto>();
            }

            // Object input is dispatched on its lower-cased type name.
            string type = (obj["type"] == null ? string.Empty : obj["type"].ToString()).ToLowerInvariant();
            if (type == "polyline2d" || type == "polyline3d" || type == "polyline")
            {
                return ReadPointArray(obj["value"]);
            }

            if (type == "compositecurve")
            {
                return SampleCompositeCurve(obj["value"] as JArray);
            }

            if (type == "rectangle2d")
            {
                // A rectangle reads its width and height from value.x/value.y, or else from
                // top-level x/y, and becomes a closed loop centred on the origin.
                double x = ReadDouble(obj, "value.x", "x");
                double y = ReadDouble(obj, "value.y", "y");
                return RectangleLoop(x, y);
            }

            if (type == "line" || type == "line2d" || type == "line3d")
            {
                // Line endpoints accept several key spellings, checked in the order shown. A line
                // missing either endpoint falls through to the generic handling below.
                var value = obj["value"] as JObject ?? obj;
                JToken start = value["startPoint"] ?? value["start"] ?? value["from"] ?? value["p0"];
                JToken end = value["endPoint"] ?? value["end"] ?? value["to"] ?? value["p1"];
                if (start != null && end != null)
                {
                    return new List<QuanelinVector3Dto> { ReadVector(start), ReadVector(end) };
                }
            }

            // Unknown types fall back to a value array, and then to ReadPointArray's own key
            // search on the whole object.
            if (obj["value"] is JArray)
            {
                return ReadPointArray(obj["value"]);
            }

            return ReadPointArray(token);
        }

        /// <summary>
        /// Only arc2d and polyline segments add points; other segment types are ignored. Points go
        /// through AppendUnique, so a segment that starts where the previous one ended does not
        /// repeat that point.
        /// </summary>
        private static List<QuanelinVector3Dto> SampleCompositeCurve(JArray curves)
        {
            var points = new List<QuanelinVector3Dto>();
            if (curves == null)
            {
                return points;
            }

            foreach (var item in curves.OfType<JObject>())
            {
                string type = (item["type"] == null ? string.Empty : item["type"].ToString()).ToLowerInvariant();
                if (type == "arc2d")
                {
                    var v = item["value"] as JObject;
                    if (v != null)
                    {
                        QuanelinVector3Dto center = ReadVector(v["centerPoint"]);
                        // Angles are in degrees, and every arc point takes the centre's Z. Arcs
                        // with a non-positive radius add nothing.
                        double r = ReadDouble(v, "radius");
                        double startAngle = ReadDouble(v, "startAngle");
                        double endAngle = ReadDouble(v, "endAngle");
                        if (r > 0)
                        {
                            double sweep = endAngle - startAngle;
                            // A zero sweep is read as a full circle, and any sweep within 0.001
                            // degrees of 360 restarts at 0 degrees.
                            if (Math.Abs(sweep) < 1e-6)
                            {
                                sweep = 360.0;
                            }

                            if (Math.Abs(sweep) >= 359.999)
                            {
                                startAngle = 0.0;
                                sweep = 360.0;
                            }

                            // Uses at least 8 segments, or one per 15 degrees. A 90-degree arc
                            // gives ceil(6) = 6, raised to 8, so 9 points. A full circle gives 24
                            // segments and 25 points, the last on the starting angle. A negative
                            // sweep runs clockwise.
                            int steps = Math.Max(8, (int)Math.Ceiling(Math.Abs(sweep) / 15.0));
                            for (int i = 0; i <= steps; i++)
                            {
                                double t = (startAngle + sweep * i / steps) * Math.PI / 180.0;
                                AppendUnique(points, new QuanelinVector3Dto
                                {
                                    X = center.X + r * Math.Cos(t),
                                    Y = center.Y + r * Math.Sin(t),
                                    Z = center.Z
                                });
                            }
                        }
                    }
                }
                else if (type == "polyline2d" || type == "polyline3d" || type == "polyline")
                {
                    foreach (var p in ReadPointArray(item["value"]))
                    {
                        AppendUnique(points, p);
                    }
                }
            }

            return points;
        }

        public static List<QuanelinVector3Dto> ReadDirectrixPoints(JObject geometry)
        {
            // Only an object value is accepted. The path is read from directrix, else from path,
            // through the same loop reader used for profiles.
            var value = ValueOf(geometry) as JObject;
            if (value == null)
            {
                return new List<QuanelinVector3Dto>();
            }

            JToken directrix = value["directrix"] ?? value["path"];
            return directrix == null ? new List<QuanelinVector3Dto>() : ReadCurveOrPointLoop(directrix);
        }

        public static List<QuanelinVector3Dto> RectangleLoop(double x, double y)
        {
            // Non-positive dimensions return an empty list rather than a degenerate loop.
            if (x <= 0 || y <= 0)
            {
                return new List<QuanelinVector3Dto>();
            }

            // Corners run counterclockwise around the origin, and the first is repeated to close
            // the loop. For example, x=4, y=2 gives (-2,-1), (2,-1), (2,1), (-2,1), (-2,-1).
            double hx = x / 2.0;
            double hy = y / 2.0;
            return new List<QuanelinVector3Dto>
            {
                new QuanelinVector3Dto { X = -hx, Y = -hy, Z = 0 },
                new QuanelinVector3Dto { X = hx, Y = -hy, Z = 0 },
                new QuanelinVector3Dto { X = hx, Y = hy, Z = 0 },
                new QuanelinVector3Dto { X = -hx, Y = hy, Z = 0 },
                new QuanelinVector3Dto { X = -hx, Y = -hy, Z = 0 }
            };
        }

        public static List<Point3d> ToWorldPoints(RhinoGeometryConversionContext context, IEnumerable<QuanelinVector3Dto> points)
        {
            // A null sequence gives an empty list, and null entries map to the transformed origin
            // through TransformPoint.
            return (points ?? Enumerable.Empty<QuanelinVector3Dto>())
                .Select(context.TransformPoint)
                .ToList();
        }

        public static void EnsureClosed(List<Point3d> points, double tolerance)
        {
            if (points == null || points.Count == 0)
            {
                return;
            }

            // Closure is judged with EpsilonEquals at the given tolerance. The list is changed in
            // place by appending a copy of the first point.
            if (!points[0].EpsilonEquals(points[points.Count - 1], tolerance))
            {
                points.Add(points[0]);
            }
        }

        public static Vector3d ComputeProfileNormal(IList<Point3d> points)
        {
            if (points == null || points.Count < 3)
            {
                return Vector3d.ZAxis;
            }

            // Takes the first non-degenerate cross product of vectors from the first point, so the
            // normal follows the loop's winding. For example, (0,0,0), (1,0,0), (0,1,0) gives
            // (0,0,1), and swapping the last two gives (0,0,-1). Collinear or coincident input
            // falls back to the Z axis.
            Point3d a = points[0];
            for (int i = 1; i < points.Count - 1; i++)
            {
                Vector3d v1 = points[i] - a;
                if (v1.Length < 1e-9)
                {
                    continue;
                }

                for (int j = i + 1; j < points.Count; j++)
                {
                    Vector3d v2 = points[j] - a;
                    if (v2.Length < 1e-9)
                    {
                        continue;
                    }

                    Vector3d normal = Vector3d.CrossProduct(v1, v2);
                    if (normal.Length > 1e-9)
                    {
                        normal.Unitize();
                        return normal;
                    }
                }
            }

            return Vector3d.ZAxis;
        }

        public static Brep CreatePrism(IList<Point3d> inputLoop, Vector3d extrusionVector, double tolerance)
        {
            if (inputLoop == null || inputLoop.Count < 3 || extrusionVector.Length <= 1e-9)
            {
                return null;
            }

            // The input is copied, so closing it leaves the caller's list unchanged. Requiring
            // four points after closing means at least a triangle.
            var loop = inputLoop.ToList();
            EnsureClosed(loop, tolerance);
            if (loop.Count < 4)
            {
                return null;
            }

            // The top loop is the bottom translated by the full extrusion vector, so the sides
            // follow that vector even when it is not perpendicular to the profile.
            var top = loop.Select(p => p + extrusionVector).ToList();
            var breps = new List<Brep>();
            var bottom = new PolylineCurve(new Polyline(loop));
            var topCurve = new PolylineCurve(new Polyline(top));
            Brep[] bottomPlanar = Brep.CreatePlanarBreps(bottom, tolerance);
            Brep[] topPlanar = Brep.CreatePlanarBreps(topCurve, tolerance);
            if (bottomPlanar != null)
            {
                breps.AddRange(bottomPlanar);
            }

            if (topPlanar != null)
            {
                breps.AddRange(topPlanar);
            }

            // Builds one quad per edge of the closed loop, so the closing edge back to the start
            // also gets a side. Faces that Rhino cannot build are skipped.
            for (int i = 0; i < loop.Count - 1; i++)
            {
                var side = Brep.CreateFromCornerPoints(loop[i], loop[i + 1], top[i + 1], top[i], tolerance);
                if (side != null)
                {
                    breps.Add(side);
                }
            }

            if (breps.Count == 0)
            {
                return null;
            }

            // Caps and sides are joined at the tolerance and only the first joined brep is
            // returned. If joining gives nothing, the first loose face is returned instead.
            Brep[] joined = Brep.JoinBreps(breps, tolerance);
            return joined != null && joined.Length > 0 ? joined[0] : breps[0];
        }

        public static Brep CreatePlanar(IList<Point3d> points, double tolerance)
        {
            if (points == null || points.Count < 3)
            {
                return null;
            }

            var loop = points.ToList();
            // The loop is closed before the curve is built. An invalid polyline or no planar
            // result gives null; otherwise only the first planar brep is returned.
            EnsureClosed(loop, tolerance);
            var curve = new PolylineCurve(new Polyline(loop));
            if (!curve.IsValid)
            {
                return null;
            }

            Brep[] planar = Brep.CreatePlanarBreps(curve, tolerance);
            return planar == null || planar.Length == 0 ? null : planar[0];
        }

        private static void AppendUnique(List<QuanelinVector3Dto> target, QuanelinVector3Dto point)
        {
            if (target == null || point == null)
            {
                return;
            }

            if (target.Count > 0)
            {
                var last = target[target.Count - 1];
                double dx = last.X - point.X;
                double dy = last.Y - point.Y;
                double dz = last.Z - point.Z;
                // Compares the squared distance with 1e-16, meaning a distance below 1e-8, and
                // only against the last point, so repeats that are not adjacent are kept.
                if (dx * dx + dy * dy + dz * dz < 1e-16)
                {
                    return;
                }
            }

            target.Add(point);
        }
    }
}
