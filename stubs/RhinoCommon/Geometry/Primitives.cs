// Part of the stand-in for the CAD host's API (RhinoCommon): intervals, boxes, planes, lines, circles and friends.
namespace Rhino.Geometry
{
    public struct Interval
    {
        public double T0 { get; set; }
        public double T1 { get; set; }

        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }

        public double Min => Math.Min(T0, T1);
        public double Max => Math.Max(T0, T1);
        /// <summary>
        /// Only finiteness is tested here, so an end holding RhinoMath.UnsetValue still counts as
        /// valid, unlike RhinoCommon, whose Interval.IsValid rejects unset ends.
        /// </summary>
        public bool IsValid => double.IsFinite(T0) && double.IsFinite(T1);

        internal double ParameterAt(double t) => T0 + t * (T1 - T0);
    }

    public struct BoundingBox
    {
        public Point3d Min { get; set; }
        public Point3d Max { get; set; }

        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }

        public Vector3d Diagonal => Max - Min;
    }

    public struct Box
    {
        private readonly Plane plane;
        private readonly Interval x, y, z;

        public Box(Plane basePlane, Interval xSize, Interval ySize, Interval zSize)
        {
            plane = basePlane; x = xSize; y = ySize; z = zSize;
        }

        /// <summary>A valid plane and three finite intervals of non-zero length.</summary>
        public bool IsValid => plane.IsValid && new[] { x, y, z }.All(i => i.IsValid && i.T0 != i.T1);

        /// <summary>The point at unit parameters 0..1 along each interval, in the box's plane.</summary>
        public Point3d PointAt(double x, double y, double z) =>
            plane.PointAt(this.x.ParameterAt(x), this.y.ParameterAt(y), this.z.ParameterAt(z));
    }

    /// <summary>
    /// This stub has only Success and Failure, while RhinoCommon's PlaneFitResult also has
    /// Inconclusive, so code that checks for Inconclusive cannot see it here.
    /// </summary>
    public enum PlaneFitResult { Success, Failure }

    public struct Plane
    {
        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; private set; }
        public Vector3d YAxis { get; private set; }
        public Vector3d ZAxis { get; private set; }
        public Vector3d Normal => ZAxis;

        /// <summary>A plane through origin with the given normal; its x axis is the world axis least aligned with the normal, made perpendicular.</summary>
        public Plane(Point3d origin, Vector3d normal)
        {
            var n = normal;
            n.Unitize();
            double ax = Math.Abs(n.X), ay = Math.Abs(n.Y), az = Math.Abs(n.Z);
            var e = ax <= ay && ax <= az ? Vector3d.XAxis : ay <= az ? Vector3d.YAxis : Vector3d.ZAxis;
            var x = e - (e * n) * n;
            this = new Plane(origin, x, Vector3d.CrossProduct(n, x));
        }

        /// <summary>A plane through origin spanned by xDirection and the part of yDirection perpendicular to it.</summary>
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            var x = xDirection;
            x.Unitize();
            var y = yDirection - (yDirection * x) * x;
            y.Unitize();
            Origin = origin;
            XAxis = x;
            YAxis = y;
            ZAxis = Vector3d.CrossProduct(x, y);
        }

        public static Plane WorldXY => new(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);

        /// <summary>
        /// This checks only that the origin is finite and the normal has unit length, while
        /// RhinoCommon's Plane.IsValid also requires the three axes to form an orthonormal
        /// right-handed frame.
        /// </summary>
        internal bool IsValid =>
            double.IsFinite(Origin.X) && double.IsFinite(Origin.Y) && double.IsFinite(Origin.Z) && Math.Abs(ZAxis.Length - 1) < 1e-9;

        internal Point3d PointAt(double x, double y, double z = 0) => Origin + x * XAxis + y * YAxis + z * ZAxis;

        /// <summary>Signed distance, positive on the normal's side.</summary>
        public double DistanceTo(Point3d testPoint) => (testPoint - Origin) * ZAxis;

        /// <summary>The point's coordinates in the plane's frame.</summary>
        public bool RemapToPlaneSpace(Point3d ptSample, out Point3d ptPlane)
        {
            var d = ptSample - Origin;
            ptPlane = new Point3d(d * XAxis, d * YAxis, d * ZAxis);
            return true;
        }

        public static PlaneFitResult FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane) =>
            FitPlaneToPoints(points, out plane, out _);

        /// <summary>
        /// Least-squares plane through the centroid: its normal is the eigenvector of the smallest
        /// eigenvalue of the points' covariance, its x axis that of the largest. Fails for fewer than
        /// three points or points that lie on one line. The normal's largest component is made positive.
        /// </summary>
        public static PlaneFitResult FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane, out double maximumDeviation)
        {
            plane = default;
            maximumDeviation = 0;
            var pts = points.ToList();
            if (pts.Count < 3) return PlaneFitResult.Failure;

            var c = new Point3d(pts.Average(p => p.X), pts.Average(p => p.Y), pts.Average(p => p.Z));
            var a = new double[3, 3];
            foreach (var p in pts)
            {
                var d = new[] { p.X - c.X, p.Y - c.Y, p.Z - c.Z };
                for (int i = 0; i < 3; i++)
                    for (int j = 0; j < 3; j++)
                        a[i, j] += d[i] * d[j] / pts.Count;
            }
            var v = Jacobi(a);
            var order = new[] { 0, 1, 2 }.OrderBy(i => a[i, i]).ToArray();
            double small = a[order[1], order[1]], large = a[order[2], order[2]];
            if (!(large > 0) || small <= 1e-12 * large) return PlaneFitResult.Failure;

            Vector3d Column(int k) => new(v[0, k], v[1, k], v[2, k]);
            var normal = Column(order[0]);
            var x = Column(order[2]);
            double[] nc = { normal.X, normal.Y, normal.Z };
            if (nc[Array.IndexOf(nc, nc.MaxBy(Math.Abs))] < 0) normal = -normal;
            plane = new Plane(c, x, Vector3d.CrossProduct(normal, x));
            var fitted = plane;
            maximumDeviation = pts.Max(p => Math.Abs(fitted.DistanceTo(p)));
            return PlaneFitResult.Success;
        }

        /// <summary>Cyclic Jacobi rotations: diagonalises the symmetric 3x3 matrix in place, returns the eigenvectors as columns.</summary>
        private static double[,] Jacobi(double[,] a)
        {
            var v = new double[3, 3] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
            for (int sweep = 0; sweep < 50; sweep++)
            {
                double off = a[0, 1] * a[0, 1] + a[0, 2] * a[0, 2] + a[1, 2] * a[1, 2];
                double diag = a[0, 0] * a[0, 0] + a[1, 1] * a[1, 1] + a[2, 2] * a[2, 2];
                if (off <= 1e-32 * diag || off == 0) break;
                for (int p = 0; p < 2; p++)
                    for (int q = p + 1; q < 3; q++)
                    {
                        if (a[p, q] == 0) continue;
                        double theta = (a[q, q] - a[p, p]) / (2 * a[p, q]);
                        double t = Math.Sign(theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
                        if (theta == 0) t = 1;
                        double c = 1 / Math.Sqrt(t * t + 1), s = t * c;
                        for (int k = 0; k < 3; k++)
                        {
                            double akp = a[k, p], akq = a[k, q];
                            a[k, p] = c * akp - s * akq;
                            a[k, q] = s * akp + c * akq;
                        }
                        for (int k = 0; k < 3; k++)
                        {
                            double apk = a[p, k], aqk = a[q, k];
                            a[p, k] = c * apk - s * aqk;
                            a[q, k] = s * apk + c * aqk;
                        }
                        for (int k = 0; k < 3; k++)
                        {
                            double vkp = v[k, p], vkq = v[k, q];
                            v[k, p] = c * vkp - s * vkq;
                            v[k, q] = s * vkp + c * vkq;
                        }
                    }
            }
            return v;
        }
    }

    public struct Line
    {
        public Point3d From { get; set; }
        public Point3d To { get; set; }

        public Line(Point3d from, Point3d to) { From = from; To = to; }

        public Vector3d Direction => To - From;
        public double Length => Direction.Length;

        public Point3d PointAt(double t) => From + t * Direction;

        /// <summary>Parameter of the closest point on the unbounded line (0 at From, 1 at To).</summary>
        public double ClosestParameter(Point3d testPoint)
        {
            var d = Direction;
            double dd = d * d;
            return dd > 0 ? (testPoint - From) * d / dd : 0;
        }
    }

    public struct Rectangle3d
    {
        /// <summary>
        /// The body is empty: the plane, width and height are thrown away and the rectangle keeps
        /// nothing. RhinoCommon's Rectangle3d stores the plane and spans the rectangle by width and
        /// height from its origin.
        /// </summary>
        public Rectangle3d(Plane plane, double width, double height) { }
    }

    public struct Circle
    {
        public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }

        public Plane Plane { get; }
        public double Radius { get; }
    }

    public struct Cylinder
    {
        /// <summary>A cylinder on baseCircle, extending height along its plane's normal.</summary>
        public Cylinder(Circle baseCircle, double height) { BaseCircle = baseCircle; Height = height; }

        public Circle BaseCircle { get; }
        public double Height { get; }
    }

    public struct Sphere
    {
        public Sphere(Plane equatorialPlane, double radius) { EquatorialPlane = equatorialPlane; Radius = radius; }

        public Plane EquatorialPlane { get; }
        public double Radius { get; }
    }

    public struct Triangle3d
    {
        private readonly Point3d a, b, c;

        public Triangle3d(Point3d a, Point3d b, Point3d c) { this.a = a; this.b = b; this.c = c; }

        public double Area => Vector3d.CrossProduct(b - a, c - a).Length / 2;
    }

    /// <summary>A 4x4 matrix acting on points as columns (x, y, z, 1). new Transform() is all zeros.</summary>
    public struct Transform
    {
        public double M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33;

        public static Transform Identity => new() { M00 = 1, M11 = 1, M22 = 1, M33 = 1 };

        public static Transform Translation(Vector3d motion)
        {
            var t = Identity;
            t.M03 = motion.X; t.M13 = motion.Y; t.M23 = motion.Z;
            return t;
        }

        /// <summary>Uniform scale about an anchor point.</summary>
        public static Transform Scale(Point3d anchor, double scaleFactor)
        {
            var t = Identity;
            t.M00 = t.M11 = t.M22 = scaleFactor;
            t.M03 = anchor.X * (1 - scaleFactor);
            t.M13 = anchor.Y * (1 - scaleFactor);
            t.M23 = anchor.Z * (1 - scaleFactor);
            return t;
        }

        /// <summary>General inverse by Gauss-Jordan elimination with partial pivoting; false when singular.</summary>
        public bool TryGetInverse(out Transform inverseTransform)
        {
            inverseTransform = default;
            var a = ToArray();
            var inv = Identity.ToArray();
            double scale = 0;
            foreach (var x in a) scale = Math.Max(scale, Math.Abs(x));
            if (!(scale > 0) || double.IsInfinity(scale)) return false;
            for (int col = 0; col < 4; col++)
            {
                int pivot = col;
                for (int r = col + 1; r < 4; r++)
                    if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col])) pivot = r;
                if (!(Math.Abs(a[pivot, col]) >= 1e-14 * scale)) return false;
                for (int k = 0; k < 4; k++)
                {
                    (a[col, k], a[pivot, k]) = (a[pivot, k], a[col, k]);
                    (inv[col, k], inv[pivot, k]) = (inv[pivot, k], inv[col, k]);
                }
                double p = a[col, col];
                for (int k = 0; k < 4; k++) { a[col, k] /= p; inv[col, k] /= p; }
                for (int r = 0; r < 4; r++)
                {
                    if (r == col || a[r, col] == 0) continue;
                    double f = a[r, col];
                    for (int k = 0; k < 4; k++) { a[r, k] -= f * a[col, k]; inv[r, k] -= f * inv[col, k]; }
                }
            }
            inverseTransform = FromArray(inv);
            return true;
        }

        public static Point3d operator *(Transform t, Point3d p)
        {
            double x = t.M00 * p.X + t.M01 * p.Y + t.M02 * p.Z + t.M03;
            double y = t.M10 * p.X + t.M11 * p.Y + t.M12 * p.Z + t.M13;
            double z = t.M20 * p.X + t.M21 * p.Y + t.M22 * p.Z + t.M23;
            double w = t.M30 * p.X + t.M31 * p.Y + t.M32 * p.Z + t.M33;
            return w != 0 && w != 1 ? new Point3d(x / w, y / w, z / w) : new Point3d(x, y, z);
        }

        private double[,] ToArray() => new[,]
        {
            { M00, M01, M02, M03 }, { M10, M11, M12, M13 }, { M20, M21, M22, M23 }, { M30, M31, M32, M33 },
        };

        private static Transform FromArray(double[,] m) => new()
        {
            M00 = m[0, 0], M01 = m[0, 1], M02 = m[0, 2], M03 = m[0, 3],
            M10 = m[1, 0], M11 = m[1, 1], M12 = m[1, 2], M13 = m[1, 3],
            M20 = m[2, 0], M21 = m[2, 1], M22 = m[2, 2], M23 = m[2, 3],
            M30 = m[3, 0], M31 = m[3, 1], M32 = m[3, 2], M33 = m[3, 3],
        };
    }
}
