using GrasshopperIO;
using Grasshopper2.Components;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using Rhino.Geometry;

namespace RenteTra
{
    /// <summary>
    /// Grasshopper 2 component to compute a SignedDistanceField from a mesh
    /// </summary>
    [IoId("00000001-60a0-4c36-acd2-d009faa8de71")]
    public sealed class SignedDistanceField : Component
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SignedDistanceField" /> class.
        /// </summary>
        public SignedDistanceField()
            : base(new Nomen("SignedDistanceField", "SDF", "TRfem", "3D Mesh")) { }

        /// <summary>
        /// Initializes a new instance of a <see cref="SignedDistanceField" />, deserializing from the specified reader.
        /// </summary>
        /// <param name="reader">The reader</param>
        public SignedDistanceField(IReader reader)
            : base(reader) { }

        /// <summary>
        /// Prepares the inputs.
        /// </summary>
        /// <param name="inputs">The inputs to add.</param>
        protected override void AddInputs(InputAdder inputs)
        {
            inputs.AddMesh("Ground mesh", "M", "The mesh to compute the signed distances from", Access.Item);
        }

        /// <summary>
        /// Prepares the outputs.
        /// </summary>
        /// <param name="outputs">The outputs to add.</param>
        protected override void AddOutputs(OutputAdder outputs)
        {
            outputs.AddField("Distance Field", "SDF", "The signed distance field.", Access.Item);
        }
        
        /// <summary>
        /// Processes the specified data access.
        /// </summary>
        /// <param name="access">The data access.</param>
        protected override void Process(IDataAccess access)
        {
            Rhino.RhinoApp.WriteLine("1");
            access.GetPear<Mesh>(0, out var mesh);
            // Checking closure here turns an open mesh into a component error before the SDF
            // constructor, which throws on the same condition.
            if (!mesh.Item.IsClosed)
            {
                access.AddError("SDF error", "The input mesh is not closed.");
                return;
            }

            
            Rhino.RhinoApp.WriteLine("2");
            // The whole Pear is passed so the mesh keeps its metadata inside the field.
            access.SetItem(0, new SDF(mesh));

        }
        

        /// <summary>
        /// Gets the icon.
        /// </summary>
        /// <return>Icon to load from resource</return>
        protected override IIcon IconInternal => AbstractIcon.FromResource("SDF", typeof(SignedDistanceField).Assembly);
    }
}
