/*
 * Wraps a duplicated closed mesh as a Grasshopper scalar field. Its value at a point is the
 * distance to the nearest mesh point, negated when the point is inside. An open mesh makes the
 * constructor throw. Store and the reader constructor write and read the mesh and its metadata
 * under fixed names, which must match.
 */
using System;
using GrasshopperIO;
using Grasshopper2.Data;
using Grasshopper2.Types.Fields;
using Grasshopper2.Extensions;
using Grasshopper2.Data.Meta;
using Rhino.Geometry;

#nullable enable
namespace RenteTra
{
    internal class SDF : ScalarField
    {
        public override string Name => "SignedDistanceField";

        private Pear<Mesh> m;

        public SDF(Pear<Mesh> mm)
        {
            Rhino.RhinoApp.WriteLine("3");
            m = Pear<Mesh>.Create(mm.Item.DuplicateMesh(), mm.Meta);

            Rhino.RhinoApp.WriteLine("4");
            var mesh = mm.Item;
            
            Rhino.RhinoApp.WriteLine("5");
            if (!mesh.IsClosed)
                throw new Exception("Can't construct an SDF from an open (non-closed) mesh.");

            Rhino.RhinoApp.WriteLine("6");
            m = Grasshopper2.Data.Pear<Mesh>.Create(mm.Item.DuplicateMesh(), mm.Meta);
            Rhino.RhinoApp.WriteLine("7");


        }

        public override double ScalarAt(Point3d point)
        {
            // The closest point and the inside test both query the stored copy, not the caller's
            // mesh.
            var closestPoint = m.Item.ClosestPoint(point);
            var isInside = m.Item.IsPointInside(point, 0, false);
            var distance = point.DistanceTo(closestPoint);
            // Example: a point 2 units outside gives 2, and a point 2 units inside gives -2.
            return isInside ? -distance : distance;
        }

        public override void Store(IWriter writer)
        {
            writer.CommonObject(new Name("SDF_Mesh"), m.Item);
            // Meta is always written, even when empty, because the reader below asks for it.
            writer.Storable(new Name("Meta"), m.Meta);
        }

        public SDF(IReader reader)
        {
            var mesh_name = new Name("SDF_Mesh");
            var meta_name = new Name("Meta");
            MetaData meta = reader.Storable<MetaData>(meta_name);
            this.m = Pear<Mesh>.Create((Mesh)reader.CommonObject(mesh_name), meta);
        }
        public override FieldType Type => FieldType.Extension;
    }

}
