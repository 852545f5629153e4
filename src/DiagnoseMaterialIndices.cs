/*
 * Builds a preview copy of a TRmesh in which each face is painted with a colour picked from its
 * material index, at a given opacity. Process reads the per-face material indices, unwelds a
 * duplicate, sizes its vertex colour list and colours the vertices of every face.
 * DistinctColorGenerator maps an index to a colour, using a fixed ten-colour table for the first
 * indices and golden-ratio hues after that.
 */
using Grasshopper2.Components;
using Grasshopper2.Parameters;
using Grasshopper2.UI.Icon;
using GrasshopperIO;
using Rhino.Geometry;
using Nomen = Grasshopper2.UI.Nomen;
using System;

namespace RenteTra
{
    [IoId("00000000-e61c-4001-beb5-b21240ba5958")]
    public sealed class DiagnoseMaterialIndices : Component
    {
        public DiagnoseMaterialIndices() : base(new Nomen("TRfem - Material diagnose mesh","Conv","TRfem","Shared"))
        {
        }

        private DiagnoseMaterialIndices(IReader reader) : base(reader)
        {
        }

        protected override IIcon IconInternal => AbstractIcon.FromBitmap(Trinf.GetEmbeddedResourceAsBitmap("diagnose"));

        protected override void AddInputs(InputAdder inputs)
        {
            inputs.AddMesh("TRmesh","TRmesh","A patient mesh");
            inputs.AddNumber("Opacity", "O", "Optional opacity between 0 and 1").Set(1);
        }

        protected override void AddOutputs(OutputAdder outputs)
        {
            outputs.AddMesh("Rhino mesh","m","A Rhino diagnose mesh");
        }

        protected override void Process(IDataAccess a)
        {
            a.GetItem(0, out Mesh TRmesh);
            a.GetItem(1, out double opacity);
            // Material indices are read per face and looked up by face number below, so the array
            // needs at least as many entries as the mesh has faces.
            var materialIndices = ColourIO.GetMaterialIndices(TRmesh);
            var rhinoMesh = TRmesh.DuplicateMesh();
            // Unwelding with an angle of 0 splits every shared vertex, so each face gets its own
            // vertices and per-face colours do not bleed into neighbours.
            rhinoMesh.Unweld(0,true);
            rhinoMesh.RebuildNormals();
            rhinoMesh.VertexColors.Capacity = rhinoMesh.Vertices.Count;
            // Setting Count after Capacity creates one colour slot per vertex, so SetColor can
            // write to the vertices of any face.
            rhinoMesh.VertexColors.Count = rhinoMesh.Vertices.Count;
            for (int i = 0; i < rhinoMesh.Faces.Count; i++)
            {
                var materialIndex = materialIndices[i];
                // Equal material indices always map to equal colours, so all faces of one material
                // show as a single colour.
                var color = DistinctColorGenerator.GetColor(materialIndex, opacity);
                rhinoMesh.VertexColors.SetColor(rhinoMesh.Faces[i], color);
            }
            // Clears any user strings held by the duplicate, so the preview mesh carries only
            // geometry and colours.
            rhinoMesh.DeleteAllUserStrings();
            a.SetItem(0, rhinoMesh);
        }
        
        public static class DistinctColorGenerator
        {
            private static readonly System.Drawing.Color[] BaseColors = new[]
            {
                System.Drawing.Color.FromArgb(230, 25, 75),   // red
                System.Drawing.Color.FromArgb(60, 180, 75),   // green
                System.Drawing.Color.FromArgb(255, 225, 25),  // yellow
                System.Drawing.Color.FromArgb(0, 130, 200),   // blue
                System.Drawing.Color.FromArgb(245, 130, 48),  // orange
                System.Drawing.Color.FromArgb(145, 30, 180),  // purple
                System.Drawing.Color.FromArgb(70, 240, 240),  // cyan
                System.Drawing.Color.FromArgb(240, 50, 230),  // magenta
                System.Drawing.Color.FromArgb(210, 245, 60),  // lime
                System.Drawing.Color.FromArgb(250, 190, 190), // pink
            };
            
            public static System.Drawing.Color GetColor(int index, double alpha = 1.0)
            {
                // Clamp alpha between 0 and 1
                if (alpha < 0) alpha = 0;
                if (alpha > 1) alpha = 1;
                // Alpha becomes a byte by truncation: 1 gives 255 and 0.5 gives 127.
                int a = (int)(alpha * 255);
                
                // Use base colors first
                if (index >= 0 && index < BaseColors.Length)
                {
                    // Indices 0 to 9 take their RGB from the table; only the alpha is replaced.
                    var color = BaseColors[index];
                    return System.Drawing.Color.FromArgb(a, color.R, color.G, color.B);
                }
                
                // Golden ratio based HSV generation
                double goldenRatio = 0.61803398875;
                // Multiplying by the golden ratio and keeping the fractional part spreads
                // consecutive indices around the hue circle. Example: index 10 gives 6.1803 % 1 =
                // 0.1803, a hue of about 64.9 degrees.
                double hue = (index * goldenRatio) % 1.0; // 0..1
                var c = FromHsv(hue * 360, 0.7, 0.95); // H in 0..360, S,V in 0..1
                return System.Drawing.Color.FromArgb(a, c.R, c.G, c.B);
            }
            
            /// <summary>
            /// Converts a hue in degrees, with saturation and value in 0..1, into RGB by the
            /// six-sector HSV formula. hi picks the 60-degree sector, f is the position within it,
            /// and p, q and t are the low, falling and rising components.
            /// </summary>
            private static System.Drawing.Color FromHsv(double h, double s, double v)
            {
                int hi = (int)(h / 60) % 6;
                double f = h / 60 - Math.Floor(h / 60);
                
                v *= 255;
                int V = (int)v;
                int p = (int)(v * (1 - s));
                int q = (int)(v * (1 - f * s));
                int t = (int)(v * (1 - (1 - f) * s));
                
                // For index 10 (h about 64.9, s 0.7, v 0.95): hi is 1, f is about 0.082, V is 242,
                // p is 72 and q is 228, so the colour is (228, 242, 72).
                return hi switch
                {
                    0 => System.Drawing.Color.FromArgb(V, t, p),
                    1 => System.Drawing.Color.FromArgb(q, V, p),
                    2 => System.Drawing.Color.FromArgb(p, V, t),
                    3 => System.Drawing.Color.FromArgb(p, q, V),
                    4 => System.Drawing.Color.FromArgb(t, p, V),
                    _ => System.Drawing.Color.FromArgb(V, p, q),
                };
            }
        }
    }
}
