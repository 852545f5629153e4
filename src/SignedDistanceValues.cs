using Grasshopper2.Data;
using GrasshopperIO;
using Grasshopper2.Components;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using Rhino.Geometry;
using System.Linq;


namespace RenteTra
{
    /// <summary>
    /// Grasshopper 2 component to get the SignedDistance values from a point an mesh
    /// </summary>
    [IoId("00000001-CB75-472C-BFFB-CC25A8829B48")]
    public sealed class SignedDistanceValues : Component
    {
 
        /// <summary>
        /// Initializes a new instance of the <see cref="SignedDistanceValues" /> class.
        /// </summary>
        public SignedDistanceValues()
            : base(new Nomen("SignedDistanceValues", "SignedDistanceValues", "TRfem", "3D Mesh")) { }

        /// <summary>
        /// Initializes a new instance of a <see cref="SignedDistanceValues" />, deserializing from the specified reader.
        /// </summary>
        /// <param name="reader">The reader</param>
        public SignedDistanceValues(IReader reader)
            : base(reader) { }

        /// <summary>
        /// Prepares the inputs.
        /// </summary>
        /// <param name="inputs">The inputs to add.</param>
        protected override void AddInputs(InputAdder inputs)
        {
            inputs.AddMesh("Ground mesh", "M", "The mesh to compute the signed distances from", Access.Item);
            inputs.AddPoint("Query points", "P", "The points to query", Access.List);
            inputs.AddNumber("Tolerance", "T", "Tolerance to apply", Access.Item);
        }

        /// <summary>
        /// Prepares the outputs.
        /// </summary>
        /// <param name="outputs">The outputs to add.</param>
        protected override void AddOutputs(OutputAdder outputs)
        {
            outputs.AddNumber("Distance Values", "V", "Values representing distances to shapes.", Access.List);
        }

        /// <summary>
        /// Processes the specified data access.
        /// </summary>
        /// <param name="access">The data access.</param>
        protected override void Process(IDataAccess access)
        {
            access.GetItem(0, out Rhino.Geometry.Mesh mesh);
            access.GetTwig(1, out Twig<Point3d> ppoints);
            access.GetItem(2, out double tolerance);

            // InputTypeHint keeps the order of the incoming twig, so distance i always pairs with
            // query point i.
            var points = ppoints.ToItemArray(ToArrayMethod.InputTypeHint);
            var signedDistanceValues = new double[points.Length];

            // Queries run on a copy so the input mesh instance handed in by Grasshopper is never
            // touched.
            var dupMesh = mesh.DuplicateMesh();

            for (int i = 0; i < points.Length; i++)
            {
                // Cancellation is polled every 100 points rather than every point to keep the
                // check cheap; with 250 points it is seen at i = 0, 100 and 200.
                if (i % 100 == 0)
                {
                    // Returning here sets no output, so a cancelled solve yields nothing rather
                    // than a partially filled array.
                    if (access.Solution.Token.IsCancellationRequested)
                        return;
                }

                // The closest point is on the mesh surface, so distance is unsigned and always
                // zero or more before the sign is applied.
                var closestPoint = dupMesh.ClosestPoint(points[i]);
                var distance = closestPoint.DistanceTo(points[i]);

                // The tolerance input is passed straight to IsPointInside; the strictly-inside
                // flag is false, so a point within tolerance of the surface can count as inside.
                var isInside = dupMesh.IsPointInside(points[i], tolerance, false);
                // Negative means inside, positive outside; for example a point 2.5 units inside
                // gives -2.5.
                signedDistanceValues[i] = isInside ? -distance : distance;
            }

            access.SetTwig(0, signedDistanceValues);
        }

        /// <summary>
        /// Gets the icon.
        /// </summary>
        /// <return>Icon to load from resource</return>
        protected override IIcon IconInternal => AbstractIcon.FromResource("SDFValues", typeof(SignedDistanceField).Assembly);
    }
}
