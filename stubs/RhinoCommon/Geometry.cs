// Stand-in for RhinoCommon's geometry types (Rhino can't be had here): only the members the
// plug-in calls (../shared/rhino-api.md). Points, vectors, planes and transforms do real maths;
// a Brep is a plain set of planar polygon faces, and the booleans return null.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Runtime
{
    public abstract class CommonObject : IDisposable
    {
        public abstract bool IsValid { get; }

        /// <summary>
        /// Does nothing in this stub; in Rhino, Dispose frees the unmanaged geometry the object
        /// wraps.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

namespace Rhino.FileIO
{
    // The mapper imports this namespace; nothing in it is called.
    internal static class FileIONamespace
    {
    }
}

namespace Rhino.Geometry
{
    public struct Point3d
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Point3d Unset => new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public bool IsValid => RhinoMath.IsValid(X) && RhinoMath.IsValid(Y) && RhinoMath.IsValid(Z);

        public bool EpsilonEquals(Point3d other, double epsilon)
        {
            return Math.Abs(X - other.X) <= epsilon && Math.Abs(Y - other.Y) <= epsilon && Math.Abs(Z - other.Z) <= epsilon;
        }

        public double DistanceTo(Point3d other)
        {
            return (this - other).Length;
        }

        public void Transform(Transform xform)
        {
            double w = xform.M30 * X + xform.M31 * Y + xform.M32 * Z + xform.M33;
            if (w == 0) w = 1;
            double x = (xform.M00 * X + xform.M01 * Y + xform.M02 * Z + xform.M03) / w;
            double y = (xform.M10 * X + xform.M11 * Y + xform.M12 * Z + xform.M13) / w;
            double z = (xform.M20 * X + xform.M21 * Y + xform.M22 * Z + xform.M23) / w;
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);

        public override string ToString() => X.ToString("0.###") + "," + Y.ToString("0.###") + "," + Z.ToString("0.###");
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public static Vector3d Unset => new Vector3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public bool IsValid => RhinoMath.IsValid(X) && RhinoMath.IsValid(Y) && RhinoMath.IsValid(Z);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public bool Unitize()
        {
            double length = Length;
            if (!IsValid || length <= 0) return false;
            X /= length;
            Y /= length;
            Z /= length;
            return true;
        }

        /// <summary>Applies the rotation and scale part of the transform; translation is ignored.</summary>
        public void Transform(Transform xform)
        {
            double x = xform.M00 * X + xform.M01 * Y + xform.M02 * Z;
            double y = xform.M10 * X + xform.M11 * Y + xform.M12 * Z;
            double z = xform.M20 * X + xform.M21 * Y + xform.M22 * Z;
            X = x;
            Y = y;
            Z = z;
        }

        public static double Multiply(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
            new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        public static Vector3d operator *(Vector3d v, double t) => new Vector3d(v.X * t, v.Y * t, v.Z * t);
        public static Vector3d operator -(Vector3d v) => new Vector3d(-v.X, -v.Y, -v.Z);
    }

    internal static class RhinoMath
    {
        public const double UnsetValue = -1.23432101234321e+308;

        public static bool IsValid(double value) => value != UnsetValue && !double.IsNaN(value) && !double.IsInfinity(value);
    }

    /// <summary>A 4x4 matrix acting on column vectors: row index first, column second.</summary>
    public struct Transform
    {
        public double M00 { get; set; }
        public double M01 { get; set; }
        public double M02 { get; set; }
        public double M03 { get; set; }
        public double M10 { get; set; }
        public double M11 { get; set; }
        public double M12 { get; set; }
        public double M13 { get; set; }
        public double M20 { get; set; }
        public double M21 { get; set; }
        public double M22 { get; set; }
        public double M23 { get; set; }
        public double M30 { get; set; }
        public double M31 { get; set; }
        public double M32 { get; set; }
        public double M33 { get; set; }

        public static Transform Identity => new Transform { M00 = 1, M11 = 1, M22 = 1, M33 = 1 };

        public static Transform Translation(double dx, double dy, double dz)
        {
            Transform t = Identity;
            t.M03 = dx;
            t.M13 = dy;
            t.M23 = dz;
            return t;
        }

        /// <summary>
        /// The rotation about center that turns startDirection onto endDirection, about their
        /// common normal.
        /// </summary>
        public static Transform Rotation(Vector3d startDirection, Vector3d endDirection, Point3d center)
        {
            Vector3d a = startDirection;
            Vector3d b = endDirection;
            if (!a.Unitize() || !b.Unitize()) return Identity;

            Vector3d axis = Vector3d.CrossProduct(a, b);
            double sin = axis.Length;
            double cos = Vector3d.Multiply(a, b);
            if (sin < 1e-12)
            {
                if (cos > 0) return Identity;
                // Opposite directions: a half turn about any axis perpendicular to the start.
                axis = Vector3d.CrossProduct(a, Math.Abs(a.X) < 0.9 ? Vector3d.XAxis : Vector3d.YAxis);
                sin = 0;
                cos = -1;
            }
            axis.Unitize();
            return AxisRotation(axis, sin, cos, center);
        }

        internal static Transform AxisRotation(Vector3d axis, double sin, double cos, Point3d center)
        {
            double x = axis.X, y = axis.Y, z = axis.Z, c = 1 - cos;
            Transform r = Identity;
            r.M00 = cos + x * x * c; r.M01 = x * y * c - z * sin; r.M02 = x * z * c + y * sin;
            r.M10 = y * x * c + z * sin; r.M11 = cos + y * y * c; r.M12 = y * z * c - x * sin;
            r.M20 = z * x * c - y * sin; r.M21 = z * y * c + x * sin; r.M22 = cos + z * z * c;
            return Translation(center.X, center.Y, center.Z) * r * Translation(-center.X, -center.Y, -center.Z);
        }

        public static Transform operator *(Transform a, Transform b)
        {
            double[,] m = new double[4, 4];
            double[,] x = a.ToArray();
            double[,] y = b.ToArray();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++)
                        m[i, j] += x[i, k] * y[k, j];
            return new Transform
            {
                M00 = m[0, 0], M01 = m[0, 1], M02 = m[0, 2], M03 = m[0, 3],
                M10 = m[1, 0], M11 = m[1, 1], M12 = m[1, 2], M13 = m[1, 3],
                M20 = m[2, 0], M21 = m[2, 1], M22 = m[2, 2], M23 = m[2, 3],
                M30 = m[3, 0], M31 = m[3, 1], M32 = m[3, 2], M33 = m[3, 3]
            };
        }

        private double[,] ToArray()
        {
            return new[,]
            {
                { M00, M01, M02, M03 },
                { M10, M11, M12, M13 },
                { M20, M21, M22, M23 },
                { M30, M31, M32, M33 }
            };
        }
    }

    public struct Plane
    {
        internal Vector3d XAxis;
        internal Vector3d YAxis;
        internal Vector3d ZAxis;

        /// <summary>The x direction is kept; y is made perpendicular to it within the plane.</summary>
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            Origin = origin;
            XAxis = xDirection;
            ZAxis = Vector3d.CrossProduct(xDirection, yDirection);
            bool ok = XAxis.Unitize() & ZAxis.Unitize();
            YAxis = ok ? Vector3d.CrossProduct(ZAxis, XAxis) : Vector3d.Unset;
            if (!ok)
            {
                XAxis = Vector3d.Unset;
                ZAxis = Vector3d.Unset;
            }
        }

        public Point3d Origin { get; set; }
        public static Plane WorldXY => new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
        public bool IsValid => Origin.IsValid && XAxis.IsValid && YAxis.IsValid && ZAxis.IsValid;

        public bool Rotate(double angle, Vector3d axis)
        {
            if (!IsValid || !axis.Unitize()) return false;
            Transform rotation = Transform.AxisRotation(axis, Math.Sin(angle), Math.Cos(angle), Origin);
            XAxis.Transform(rotation);
            YAxis.Transform(rotation);
            ZAxis.Transform(rotation);
            return true;
        }

        internal Point3d PointAt(double u, double v, double w)
        {
            return Origin + XAxis * u + YAxis * v + ZAxis * w;
        }
    }

    public struct Interval
    {
        internal readonly double T0;
        internal readonly double T1;

        public Interval(double t0, double t1)
        {
            T0 = t0;
            T1 = t1;
        }
    }

    public struct Circle
    {
        internal readonly Plane Plane;
        internal readonly double Radius;

        public Circle(Plane plane, double radius)
        {
            Plane = plane;
            Radius = radius;
        }

        public bool IsValid => Plane.IsValid && RhinoMath.IsValid(Radius) && Radius > 0;
    }

    public struct Cylinder
    {
        private const int Segments = 24;
        private readonly Circle _circle;
        private readonly double _height;

        public Cylinder(Circle circle, double height)
        {
            _circle = circle;
            _height = height;
        }

        /// <summary>A prism over a 24-sided polygon standing in for the circle.</summary>
        public Brep ToBrep(bool capBottom, bool capTop)
        {
            if (!_circle.IsValid || !RhinoMath.IsValid(_height) || _height == 0) return null;
            var bottom = new List<Point3d>();
            var top = new List<Point3d>();
            for (int i = 0; i < Segments; i++)
            {
                double angle = 2 * Math.PI * i / Segments;
                double u = _circle.Radius * Math.Cos(angle);
                double v = _circle.Radius * Math.Sin(angle);
                bottom.Add(_circle.Plane.PointAt(u, v, 0));
                top.Add(_circle.Plane.PointAt(u, v, _height));
            }
            var brep = new Brep();
            for (int i = 0; i < Segments; i++)
            {
                int j = (i + 1) % Segments;
                brep.Faces.Add(new List<Point3d> { bottom[i], bottom[j], top[j], top[i] });
            }
            if (capBottom) brep.Faces.Add(bottom);
            if (capTop) brep.Faces.Add(top);
            return brep;
        }
    }

    public struct Box
    {
        private readonly Plane _plane;
        private readonly Interval _x;
        private readonly Interval _y;
        private readonly Interval _z;

        public Box(Plane basePlane, Interval xSize, Interval ySize, Interval zSize)
        {
            _plane = basePlane;
            _x = xSize;
            _y = ySize;
            _z = zSize;
        }

        public Brep ToBrep()
        {
            if (!_plane.IsValid) return null;
            Point3d[] c = new Point3d[8];
            for (int i = 0; i < 8; i++)
            {
                c[i] = _plane.PointAt((i & 1) == 0 ? _x.T0 : _x.T1, (i & 2) == 0 ? _y.T0 : _y.T1, (i & 4) == 0 ? _z.T0 : _z.T1);
            }
            int[][] faces =
            {
                new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 },
                new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 }
            };
            var brep = new Brep();
            foreach (int[] face in faces)
            {
                brep.Faces.Add(face.Select(i => c[i]).ToList());
            }
            return brep;
        }
    }

    public abstract class GeometryBase : Runtime.CommonObject
    {
        /// <summary>Every corner point of the geometry, for bounding boxes.</summary>
        internal abstract IEnumerable<Point3d> Points { get; }
    }

    public abstract class Curve : GeometryBase
    {
    }

    public class Polyline : IEnumerable<Point3d>
    {
        private readonly List<Point3d> _points;

        public Polyline(IEnumerable<Point3d> points)
        {
            _points = points.ToList();
        }

        public bool IsValid => _points.Count >= 2 && _points.All(p => p.IsValid);
        public bool IsClosed => _points.Count >= 4 && _points[0].EpsilonEquals(_points[_points.Count - 1], 1e-9);

        public IEnumerator<Point3d> GetEnumerator() => _points.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PolylineCurve : Curve
    {
        internal readonly Polyline Polyline;

        public PolylineCurve(IEnumerable<Point3d> points)
        {
            Polyline = points as Polyline ?? new Polyline(points);
        }

        public override bool IsValid => Polyline.IsValid;
        internal override IEnumerable<Point3d> Points => Polyline;
    }

    /// <summary>A set of planar polygon faces, each a list of corner points without repeat.</summary>
    public class Brep : GeometryBase
    {
        internal readonly List<List<Point3d>> Faces = new List<List<Point3d>>();

        public override bool IsValid => Faces.Count > 0 && Faces.All(f => f.Count >= 3 && f.All(p => p.IsValid));
        internal override IEnumerable<Point3d> Points => Faces.SelectMany(f => f);

        /// <summary>
        /// Builds one flat polygon face from the corners, dropping repeats, with no check that the
        /// corners share a plane, unlike Rhino, which fits a bilinear surface through four corners
        /// that need not be coplanar.
        /// </summary>
        public static Brep CreateFromCornerPoints(Point3d corner1, Point3d corner2, Point3d corner3, Point3d corner4, double tolerance)
        {
            var corners = new List<Point3d>();
            foreach (Point3d p in new[] { corner1, corner2, corner3, corner4 })
            {
                if (!p.IsValid) return null;
                if (corners.Count == 0 || !corners[corners.Count - 1].EpsilonEquals(p, tolerance)) corners.Add(p);
            }
            if (corners.Count > 3 && corners[0].EpsilonEquals(corners[corners.Count - 1], tolerance)) corners.RemoveAt(corners.Count - 1);
            if (corners.Count < 3) return null;
            var brep = new Brep();
            brep.Faces.Add(corners);
            return brep;
        }

        /// <summary>One face for a closed planar polyline; null for any other curve.</summary>
        public static Brep[] CreatePlanarBreps(Curve inputLoop, double tolerance)
        {
            var curve = inputLoop as PolylineCurve;
            if (curve == null || !curve.Polyline.IsValid || !curve.Polyline.IsClosed) return null;
            List<Point3d> loop = curve.Polyline.ToList();
            loop.RemoveAt(loop.Count - 1);
            if (loop.Count < 3) return null;

            // Newell's normal; every point must lie within tolerance of the plane it gives.
            var normal = new Vector3d(0, 0, 0);
            for (int i = 0; i < loop.Count; i++)
            {
                Point3d a = loop[i];
                Point3d b = loop[(i + 1) % loop.Count];
                normal = new Vector3d(normal.X + (a.Y - b.Y) * (a.Z + b.Z), normal.Y + (a.Z - b.Z) * (a.X + b.X), normal.Z + (a.X - b.X) * (a.Y + b.Y));
            }
            if (!normal.Unitize()) return null;
            if (loop.Any(p => Math.Abs(Vector3d.Multiply(p - loop[0], normal)) > Math.Max(tolerance, 1e-9))) return null;

            var brep = new Brep();
            brep.Faces.Add(loop);
            return new[] { brep };
        }

        /// <summary>Gathers all faces into one brep; no edges are matched.</summary>
        public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance)
        {
            var joined = new Brep();
            foreach (Brep brep in brepsToJoin.Where(b => b != null))
            {
                joined.Faces.AddRange(brep.Faces);
            }
            return joined.Faces.Count == 0 ? null : new[] { joined };
        }

        public static Brep[] CreateBooleanUnion(IEnumerable<Brep> breps, double tolerance) => null;

        public static Brep[] CreateBooleanDifference(Brep firstBrep, Brep secondBrep, double tolerance) => null;

        public static Brep[] CreateBooleanIntersection(Brep firstBrep, Brep secondBrep, double tolerance) => null;
    }
}
