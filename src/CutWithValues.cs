/*
 * Cuts a copy of the input TRmesh with the zero level of a per-vertex field, and outputs the cut
 * TRmesh and a Rhino mesh of the cutting surface. Process reads the mesh, an edge-length interval,
 * the field values and a cutting type, then maps the type to an integer code. It passes all of
 * these to MeshUtilities.Cut, and a non-null result fills both outputs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Grasshopper2.Components;
using Grasshopper2.Parameters;
using Grasshopper2.UI.Icon;
using GrasshopperIO;
using Rhino.Geometry;
using Grasshopper2.Data;
using Rhino.Geometry.Collections;
using Grasshopper2.UI;
using Nomen = Grasshopper2.UI.Nomen;


namespace RenteTra
{
    [IoId("00000001-D031-4F8D-AE6B-0A959412311B")]
    public class CutWithValues : Grasshopper2.Components.Component
    {
        public CutWithValues() : base(new("TRfemCutValues","Generate an example TRmesh by cutting a given TRmesh with the zero level of vertex values","TRfem","3D Mesh",0,Rank.Obscure))
        {
        }

        public CutWithValues(IReader reader) : base(reader)
        {
        }

        public enum CuttingType
        {
            [UiInfo("Retain only the part of the mesh where the field is negative."), UiTint("Blue 3")] InsideOnly,
            [UiInfo("Retain only the part of the mesh where the field is positive."),UiTint("Teal 8")]OutsideOnly, 
            [UiInfo("Split the mesh with the zero isosurface but retain both inside and outside."),UiTint("Teal 2")] All
        }
        
        /// <summary>
        /// Adds the inputs of the component.
        /// </summary>
        protected override void AddInputs(InputAdder i)
        {
            i.AddMesh("TRmesh","TRmesh","A TRmesh to be cut");
            i.AddInterval("Permissible edge lengths","h","A length parameter setting the scale of the tet mesh, or rough approximate edge length");
            i.AddNumber("Vertex values","V","A field to cut the mesh with.",access:Access.List);
            i.AddEnum<CuttingType>("T", "T", "The cutting type (outside, inside, both)", CuttingType.All).Set(0);
        }

        protected override void AddOutputs(OutputAdder o)
        {
            o.AddMesh("TRmesh","TRmesh","Constructed TRmesh");
            o.AddMesh("Isosurface", "I", "A Rhino mesh of the cutting surface");
        }

        protected override void Process(IDataAccess a)
        {
            a.GetItem(0, out Mesh rhinoMesh);
            // Working on a duplicate keeps the input mesh unchanged when double-precision vertices
            // are switched on below.
            var TRmesh = rhinoMesh.DuplicateMesh();
            TRmesh.Vertices.UseDoublePrecisionVertices = true;
            a.GetItem(1, out Interval h);
            a.GetTwig(2, out Twig<double> fieldTwig);
            a.GetItem(3, out CuttingType cuttingType);
            var field = fieldTwig.ToItemArray();

            var triangleCount = TRmesh.Faces.TriangleCount;
            // Only meshes with no triangle faces are cut; any triangle makes the component return
            // with no outputs and no message.
            if (triangleCount != 0) return;

            // The integer code is what MeshUtilities.Cut takes: InsideOnly gives 3, OutsideOnly
            // gives 2, and All (or any other value) gives 0.
            int typeInt = cuttingType switch
            {
                CuttingType.OutsideOnly => 2,
                CuttingType.InsideOnly => 3,
                _ => 0,
            };

            try
            {
                // The interval's Min and Max are passed as separate bounds; a null result leaves
                // both outputs unset.
                var cutMesh = MeshUtilities.Cut(TRmesh, field, typeInt, h.Min, h.Max);
                if (cutMesh == null) return;
                a.SetItem(0, cutMesh.Value.cutMesh);
                a.SetItem(1, cutMesh.Value.rhinoMesh);
                // Records the input mesh's vertex count under this component's type name, and only
                // after a cut has produced output.
                Atoms.atoms.Add(new Atom(rhinoMesh.Vertices.Count,GetType().Name));
            }
            catch (InvalidOperationException ex)
            {
                // Only InvalidOperationException becomes a component error; any other exception
                // thrown by Cut propagates.
                a.AddError("Cut error", ex.Message);

            }
            
        }

        protected override IIcon IconInternal => AbstractIcon.FromResource("CutWithArray", Assembly.GetExecutingAssembly());
    }
}
