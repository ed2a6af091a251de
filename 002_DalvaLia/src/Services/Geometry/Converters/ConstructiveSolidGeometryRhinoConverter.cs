/*
 * Builds Rhino Brep solids for JSON geometry whose type is "constructiveSolidGeometry" (matched
 * case-insensitively). Convert reads an optional placement and composes it with the caller's world
 * transform. It then collects operand objects and converts each one back through the dispatcher,
 * so operands can themselves be nested CSG nodes. The results are folded left to right with union,
 * difference or intersection, chosen from the operator text. The union and difference helpers fall
 * back to their inputs when RhinoCommon throws or returns nothing, while a failed intersection
 * contributes nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using DalvaLia.Models;
using Rhino.Geometry;

namespace DalvaLia.Services.Geometry.Converters
{
    internal sealed class ConstructiveSolidGeometryRhinoConverter : IRhinoGeometryConverter
    {
        public bool CanConvert(string geometryType)
        {
            return string.Equals(geometryType, "constructiveSolidGeometry", StringComparison.OrdinalIgnoreCase);
        }

        public IList<Brep> Convert(RhinoGeometryConversionContext context, JObject geometry, RhinoGeometryDispatcher dispatcher)
        {
            var result = new List<Brep>();
            if (context == null || geometry == null || dispatcher == null) return result;

            JObject value = RhinoGeometryJson.ValueOf(geometry) as JObject;
            if (value == null) return result;

            var localContext = context;
            // The first non-null token wins in the order shown. A key that is present with a JSON
            // null value is still a non-null JToken, so it stops the chain, and TryReadPlacement
            // then returns null because it is not an object.
            Transform? localTransform = TryReadPlacement(geometry["localPlacement"] ?? geometry.SelectToken("placement.value") ?? value["localPlacement"] ?? value.SelectToken("placement.value"));
            // Under Rhino's multiplication order, the local placement is applied to operand points
            // first and the outer world transform after it.
            if (localTransform.HasValue) localContext = context.WithTransform(context.WorldTransform * localTransform.Value);

            // The term order decides which operand is the base: "a" and "b" come first, then the
            // array entries.
            var terms = ReadTerms(value).ToList();
            if (terms.Count == 0) return result;
            // If the first operand yields no valid Brep, the whole node is empty, even when later
            // operands would produce geometry.
            var current = dispatcher.ConvertGeometry(localContext, terms[0]).Where(b => b != null && b.IsValid).ToList();
            if (current.Count == 0) return result;
            if (terms.Count == 1) return current;

            // The operator is matched by substring. For example, "BOOLEAN_DIFFERENCE" selects
            // difference and "INTERSECTION" selects intersect. Blank text becomes "UNION", and any
            // unrecognised text also falls through to union.
            string op = FirstText(value, "op", "operation", "operator").ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(op)) op = "UNION";
            foreach (var term in terms.Skip(1))
            {
                var next = dispatcher.ConvertGeometry(localContext, term).Where(b => b != null && b.IsValid).ToList();
                // An operand that converts to nothing is skipped, so the running result stays as
                // it was.
                if (next.Count == 0) continue;
                if (op.Contains("SUBTRACT") || op.Contains("DIFFERENCE") || op == "-" || op.Contains("MINUS"))
                    current = Difference(current, next, context.Tolerance);
                else if (op.Contains("INTERSECT"))
                    current = Intersection(current, next, context.Tolerance);
                else
                    current = Union(current.Concat(next).ToList(), context.Tolerance);
                // The loop stops here, so the remaining terms are never converted.
                if (current.Count == 0) break;
            }
            return current;
        }

        /// <summary>
        /// Yields "a", then "b", then every qualifying entry of each array key in the listed order.
        /// An object that has both "a"/"b" and "terms" contributes all of them, and repeats are not
        /// removed.
        /// </summary>
        private static IEnumerable<JObject> ReadTerms(JObject value)
        {
            if (value == null) yield break;
            foreach (string key in new[] { "a", "b" })
            {
                JObject child = value[key] as JObject;
                if (LooksLikeGeometry(child)) yield return child;
            }
            foreach (string key in new[] { "terms", "operands", "geometries", "children", "items" })
            {
                JArray array = value[key] as JArray;
                if (array == null) continue;
                foreach (JObject child in array.OfType<JObject>())
                {
                    if (LooksLikeGeometry(child)) yield return child;
                }
            }
        }

        private static bool LooksLikeGeometry(JObject obj)
        {
            return obj != null && obj["type"] != null;
        }

        /// <summary>
        /// Returns the trimmed text of the first key whose token is non-null and non-blank.
        /// Non-string tokens such as numbers are turned into text through ToString.
        /// </summary>
        private static string FirstText(JObject obj, params string[] keys)
        {
            foreach (string key in keys)
            {
                JToken token = obj[key];
                if (token == null || token.Type == JTokenType.Null) continue;
                string text = token.ToString().Trim();
                if (text.Length > 0) return text;
            }
            return string.Empty;
        }

        private static Transform? TryReadPlacement(JToken token)
        {
            JObject obj = token as JObject;
            if (obj == null) return null;
            // The object is unwrapped one level into "value" only when "origin" is absent at the
            // top level.
            if (obj["origin"] == null)
            {
                JObject wrapped = obj["value"] as JObject;
                if (wrapped != null) obj = wrapped;
            }
            // A missing origin or axis falls back to the world origin or the matching unit axis.
            QuanelinVector3Dto origin = RhinoGeometryJson.ReadVector(obj["origin"] ?? obj["position"], 0, 0, 0);
            QuanelinVector3Dto xAxis = RhinoGeometryJson.ReadVector(obj["xAxis"] ?? obj["xaxis"], 1, 0, 0);
            QuanelinVector3Dto yAxis = RhinoGeometryJson.ReadVector(obj["yAxis"] ?? obj["yaxis"], 0, 1, 0);
            QuanelinVector3Dto zAxis = RhinoGeometryJson.ReadVector(obj["zAxis"] ?? obj["zaxis"], 0, 0, 1);
            return RhinoGeometryTransform.FromAxes(origin, xAxis, yAxis, zAxis);
        }

        /// <summary>
        /// All inputs go to a single union call. If the call throws or returns null or empty, the
        /// valid inputs come back unchanged as separate solids rather than being lost.
        /// </summary>
        private static List<Brep> Union(IList<Brep> input, double tolerance)
        {
            try
            {
                Brep[] result = Brep.CreateBooleanUnion(input, tolerance);
                if (result != null && result.Length > 0) return result.Where(b => b != null && b.IsValid).ToList();
            }
            catch { }
            return input.Where(b => b != null && b.IsValid).ToList();
        }

        /// <summary>
        /// Each cutter is applied to every current piece before the next cutter runs. A null or
        /// empty result, or an exception, keeps that piece as it was. For example, two bases and
        /// one cutter that splits the first base into two pieces gives three pieces.
        /// </summary>
        private static List<Brep> Difference(IList<Brep> baseBreps, IList<Brep> cutters, double tolerance)
        {
            List<Brep> current = baseBreps.Where(b => b != null && b.IsValid).ToList();
            foreach (Brep cutter in cutters.Where(b => b != null && b.IsValid))
            {
                var next = new List<Brep>();
                foreach (Brep b in current)
                {
                    try
                    {
                        Brep[] r = Brep.CreateBooleanDifference(b, cutter, tolerance);
                        if (r != null && r.Length > 0) next.AddRange(r.Where(x => x != null && x.IsValid));
                        else next.Add(b);
                    }
                    catch { next.Add(b); }
                }
                current = next;
            }
            return current;
        }

        /// <summary>
        /// Intersects every valid left Brep with every valid right Brep, so 2 × 3 inputs make six
        /// calls. All results are concatenated, and failures add nothing, so the result can be
        /// empty.
        /// </summary>
        private static List<Brep> Intersection(IList<Brep> left, IList<Brep> right, double tolerance)
        {
            var result = new List<Brep>();
            foreach (Brep a in left.Where(b => b != null && b.IsValid))
            {
                foreach (Brep b in right.Where(x => x != null && x.IsValid))
                {
                    try
                    {
                        Brep[] hit = Brep.CreateBooleanIntersection(a, b, tolerance);
                        if (hit != null) result.AddRange(hit.Where(x => x != null && x.IsValid));
                    }
                    catch { }
                }
            }
            return result;
        }
    }
}
