/*
 * Estimates the steady one-dimensional heat flux along a line across a planar triangle mesh whose
 * faces carry material indices, then draws the resulting temperature profile. Process reads the
 * gradient and tolerance pins, the mesh, a list of conductivities indexed by face material, the
 * line and a radius. Only meshes with no quad faces are handled; any other mesh leaves every
 * output unset. The line's ends are snapped onto the mesh and 100000 conductivities are sampled
 * along it. ComputeFlux and ComputeSolution then apply the trapezoidal rule to the same array, so
 * the profile runs from 0 at the start to about 1 at the end. The temperatures colour a cylinder
 * around the line, and the flux is output as a number and as a text dot.
 */
using Eto.Drawing;
using GrasshopperIO;
using Grasshopper2.Components;
using Grasshopper2.Data;
using Grasshopper2.Extensions;
using Grasshopper2.Parameters;
using Grasshopper2.Parameters.Standard;
using Grasshopper2.Types.Colour;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using Rhino.Geometry;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenteTra
{
    [IoIdAttribute("00000000-830e-ef0f-86ec-92b8024140c3")]
    public class Glaser
        : Component,
              IPinCushion
    {
        /// <summary>
        /// Lists the two pin ids this component accepts, and Process reads both of them by id.
        /// </summary>
        public IEnumerable<Guid> SupportedPins
        {
            get
            {
                yield return DisplayGradientPin.Id;
                yield return AbsoluteTolerancePin.Id;
            }
        }

        public Glaser()
            : base(new Nomen("TRfem - Glaser", "Glaser", "TRfem", "1D"))
        {
        }

        protected override IIcon IconInternal
        {
            get
            {
                return AbstractIcon.FromBitmap(Trinf.GetEmbeddedResourceAsBitmap("glaser"));
            }
        }

        public Glaser(IReader reader)
            : base(reader) 
        {
        }

        protected override void AddInputs(InputAdder inputs)
        {
            inputs.AddMesh("TRmesh", "TRmesh", "The tetrahedral or triangle TRmesh");
            inputs.AddNumber("Conductivities", "λ", "Conductivities in W/(Km) , to be indexed by the tet refs", Grasshopper2.Parameters.Access.List).Set(new double[] { 1.0 });
            inputs.AddLine("Line", "L", "The line to investigate");
            // The default of -1 makes Process derive the radius from the mesh size.
            inputs.AddNumber("Radius", "R", "Radius of the visualisation cylinders").Set(-1);


        }

        protected override void AddOutputs(OutputAdder outputs)
        {
            outputs.AddNumber("Flux", "F", "The flux through the line, in Watt per square meter.");
            outputs.AddMesh("Cyl", "C", "A colored cylindrical mesh depicting the temperature through the rod");
            outputs.AddDot("dot", "D", "A badly placed dot that contains great information.");
        }

        /// <summary>
        /// Returns 1 divided by the integral of 1/λ along the rod, which is the heat flow per unit
        /// area for a unit temperature drop across layers in series. For example, λ = [1, 1, 1] and
        /// L = 2 give dx = 1, a sum of 0.5·(1+1)+1 = 2, an integral of 2 and a flux of 0.5, which
        /// equals λ/L.
        /// </summary>
        private static double ComputeFlux(double[] lambda, double L)
        {
            int n = lambda.Length;
            if (n < 2) throw new ArgumentException("Need at least two points.");

            // The samples are spaced evenly, so n samples span n-1 intervals.
            double dx = L / (n - 1);

            // --- Compute the integral of 1/lambda over the rod ---
            double invLambdaIntegral = 0.0;

            // Trapezoidal rule with non-uniform lambda
            invLambdaIntegral += 0.5 * (1.0 / lambda[0] + 1.0 / lambda[n - 1]);
            for (int i = 1; i < n - 1; i++)
                invLambdaIntegral += 1.0 / lambda[i];

            // Multiply by dx (integration spacing) for the full integral
            double integralInvLambda = dx * invLambdaIntegral;

            // --- Solve for flux ---
            if (integralInvLambda <= 0.0)
                throw new InvalidOperationException("Integral of 1/lambda must be positive.");

            double flux = 1.0 / integralInvLambda;
            return flux;
        }

        /// <summary>
        /// Builds up the same trapezoidal integral one segment at a time and scales it by the flux.
        /// Its last value therefore equals the integral from ComputeFlux, and the end temperature
        /// comes out at about 1. For λ = [1, 1, 1], L = 2 and flux 0.5, the temperatures are [0,
        /// 0.5, 1].
        /// </summary>
        private static double[] ComputeSolution(double flux, double[] lambda, double L)
        {
            int n = lambda.Length;
            if (n < 2) throw new ArgumentException("Need at least two points.");

            double dx = L / (n - 1); // assume uniform spacing in real space

            var temps = new double[n];

            // Temperature at x=0 is zero (assuming cold start reference)
            temps[0] = 0.0;

            double integral = 0.0;

            for (int i = 1; i < n; i++)
            {
                double invLambdaLeft = 1.0 / lambda[i - 1];
                double invLambdaRight = 1.0 / lambda[i];

                // Trapezoidal rule for this segment
                integral += 0.5 * dx * (invLambdaLeft + invLambdaRight);

                // Temperature at point i
                temps[i] = flux * integral;
            }

            return temps;
        }


        protected override void Process(IDataAccess access)
        {
            access.GetItem<Gradient>(DisplayGradientPin.Id, out Gradient gradient);
            access.GetItem<double>(AbsoluteTolerancePin.Id, out var abstol);

            access.GetItem<Mesh>(0, out var m);
            access.GetTwig<double>(1, out var twig);
            var lambda = twig.NonNullItems.ToArray();
            access.GetItem<Line>(2, out var l);
            access.GetItem<double>(3, out var r);
            // A negative radius is replaced by a thirtieth of the bounding-box diagonal; for
            // example, a diagonal of 3 gives 0.1.
            if (r < 0)
                r = m.GetBoundingBox(false).Diagonal.Length / 30;

            Mesh TRmesh;
            try
            {
                // Every check and every sample after this point uses the copy, not the input mesh.
                var isOk = G2.TryGetSanitizedCopy(m, out TRmesh, out var sanitizedindex);
                if (!isOk || TRmesh == null)
                {
                    access.AddError("Botched input mesh", "No TRmesh or single/double precision issue");
                    return;
                }
            }
            catch (InvalidOperationException ex)
            {
                access.AddError("Sanitize error", ex.Message);
                return;
            }

            // Quad-free meshes are treated as planar triangle meshes.
            if (TRmesh.Faces.QuadCount == 0) //Triangles
            {
                var vertices = TRmesh.Vertices.AsEnumerable();
                var fit = Plane.FitPlaneToPoints(vertices.Select(p => new Point3d(p)), out var pl, out var error);
                // Vertices that deviate from the fitted plane by more than 0.001 reject the mesh.
                if (error > 0.001)
                {
                    access.AddError("Nonplanar", "The input mesh is triangular but non-planar");
                    return;
                }
                // Each end of the line is moved to its closest point on the mesh; an Unset result
                // returns with no error and no output.
                var f = TRmesh.ClosestPoint(l.From);
                if (f == Point3d.Unset) return;
                var t = TRmesh.ClosestPoint(l.To);
                if (t == Point3d.Unset) return;
                l = new Line(f, t);
                // The snapped ends must lie within 0.001 of the fitted plane.
                if (pl.DistanceTo(l.From) > 0.001 || pl.DistanceTo(l.To) > 0.001)
                {
                    access.AddError("Line off mesh", "The input line is off the input mesh.");
                    return;
                }

                // The returned indices are read by face index, and each one selects an entry of λ.
                var mats = ColourIO.GetMaterialIndices(TRmesh);

                var sampleCount = 100000;

                var tempLambdaAlongLine = new double[sampleCount];

                for (int i = 0; i < sampleCount; i++)
                {
                    // Dividing by sampleCount-1 places the first sample at parameter 0 and the
                    // last at parameter 1.
                    var samplePoint = l.PointAt(i / ((double)sampleCount - 1));
                    // A sample with no face within 0.001 stops the whole computation, so the line
                    // must stay on the mesh along its full length.
                    var mp = TRmesh.ClosestMeshPoint(samplePoint, 0.001);
                    if (mp == null)
                    {
                        access.AddError("Line off mesh", "The input line is off the input mesh.");
                        return;
                    }

                    int mat = mats[mp.FaceIndex];

                    // An index without a conductivity reads as NaN and is refused below.
                    var lambda_tot = mat >= 0 && mat < lambda.Length ? lambda[mat] : double.NaN;

                    // Conductivities that are not positive, non-finite or above 100000 stop the
                    // whole computation.
                    if (double.IsNaN(lambda_tot) || !double.IsFinite(lambda_tot) || !double.IsRealNumber(lambda_tot) || lambda_tot <= 0 || lambda_tot > 100000)
                    {
                        access.AddError("Invalid conductivity", "Invalid conductivity");
                        return;
                    }

                    tempLambdaAlongLine[i] = lambda_tot;
                }

                // The flux and the temperatures come from the same sample array and length, so the
                // two stay consistent.
                var flux = ComputeFlux(tempLambdaAlongLine, l.Length);
                var temp = ComputeSolution(flux, tempLambdaAlongLine, l.Length);


                // The circle lies in the plane normal to the line at its start, so the cylinder of
                // height l.Length runs along the line.
                var c = new Circle(new Plane(l.From, l.Direction), r);
                var cyl = new Cylinder(c, l.Length);
                // In RhinoCommon the arguments give 1000 vertical and 10 around divisions.
                var me = Mesh.CreateFromCylinder(cyl, 1000, 10);
                me.VertexColors.Capacity = me.Vertices.Count;
                me.VertexColors.Count = me.Vertices.Count;
                for (int i = 0; i < me.Vertices.Count; i++)
                {
                    var V = me.Vertices[i];
                    // ClosestParameter is not clamped, so vertices beyond either end of the line
                    // get a fully transparent colour.
                    var param = l.ClosestParameter(V);
                    if (param < 0 || param > 1)
                    {
                        me.VertexColors.SetColor(i, System.Drawing.Color.FromArgb(0, 0, 0, 0));
                        continue;
                    }
                    // If param is exactly 1, scaled equals sampleCount, and that vertex keeps its
                    // default colour because of the range check below.
                    var scaled = (int)(param * sampleCount);

                    if (scaled < 0 || scaled >= sampleCount) continue;

                    // The parameter is scaled onto the sample array; for example, a parameter of
                    // 0.25 reads temp[25000].
                    var value = temp[scaled];
                    var col = gradient.ColourAt(value);
                    me.VertexColors.SetColor(i, col.ToSystemDrawing());
                }

                access.SetItem(0, flux);
                access.SetItem(1, me);
                // The dot is placed at the midpoint of the snapped line.
                access.SetItem(2, new TextDot(flux.ToString() + " W/(m²K)", l.From + (l.To - l.From) / 2));
            }
        }
    }
}
