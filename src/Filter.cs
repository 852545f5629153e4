/*
 * Keeps only the faces of a TRmesh whose material index is in a given list, and carries the
 * matching material indices over to the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper2.Components;
using Grasshopper2.UI.Icon;
using GrasshopperIO;
using Rhino.Geometry;
using Grasshopper2.Data;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Nomen = Grasshopper2.UI.Nomen;


namespace RenteTra
{
    [IoId("00000001-a7d5-af07-69be-1f0a3edbe5fd")]
    public class Filter : Grasshopper2.Components.Component
    {
        public Filter() : base(new Nomen("Filter", "Filter a TRmesh to a subset of tetrefs.","TRfem","Shared"))
        {
        }

        protected override IIcon IconInternal => AbstractIcon.FromBitmap(Trinf.GetEmbeddedResourceAsBitmap("filtertets"));

        public Filter(IReader reader) : base(reader)
        {
        }

        protected override void AddInputs(InputAdder i)
        {
            i.AddMesh("TRmesh","TRmesh","A TRmesh");
            i.AddInteger("Face ids","F","The tet material indices to filter for.", access:Access.List);
        }

        protected override void AddOutputs(OutputAdder o)
        {
            o.AddMesh("TRmesh","TRmesh","The filtered TR tet mesh.");
        }

        protected override void Process(IDataAccess a)
        {
            a.GetItem(0, out Mesh mesh);
            a.GetTwig(1, out Twig<int> filter);
            // A set gives constant-time lookups; repeated ids in the list have no extra effect,
            // and an empty list removes every face.
            HashSet<int> filterSet = new(filter.Items);
            var materialIndices = ColourIO.GetMaterialIndices(mesh);
            // The face mask is built from the material indices in face order, so index k decides
            // whether face k is kept.
            var filtered = Rhino.Geometry.Mesh.CreateFromFilteredFaceList(mesh, materialIndices.Select(i => filterSet.Contains(i)));
            // Where keeps the order of the kept faces, so the stored indices line up with the
            // faces of the filtered mesh. Example: indices {1,2,1} with filter {1} keep faces 0
            // and 2 and store {1,1}.
            ColourIO.SetMaterialIndices(filtered, materialIndices.Where(i => filterSet.Contains(i)).ToArray());
            a.SetItem(0, filtered);
            Atoms.atoms.Add(new Atom(0,GetType().Name));
        }
    }
}
