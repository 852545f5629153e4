/*
 * Converts between vertex boundary statuses and vertex colours, and stores per-face material
 * indices in a mesh user string. SetVertexColors assigns a status to each vertex from cold and hot
 * index lists, can mark surface vertices found by Code.FindNakeds, and then paints them with
 * BoundaryStatusToColor. The reverse lookups recover a status from a colour by its red channel
 * alone. Material indices pass through ToBase64 and FromBase64 at four bytes per int under the key
 * TRmesh_mi.
 */
using System;
using System.Collections.Generic;
using Grasshopper2.UI;
using Rhino.Geometry;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;

namespace RenteTra
{
    internal static class ColourIO
    {
        /// <summary>
        /// Boundary status of a vertex. The numeric values are the ints that BoundaryStatusToColor(int)
        /// takes and ColorToBoundaryStatus returns.
        /// </summary>
        public enum BS
        {
            [UiName("Cold")]
            [UiInfo("Cold / outside.")]
            [UiTint("rgb(39,168,247)")]
            cold = 1,
            [UiName("HotAndCold")]
            [UiInfo("Places that are exposed to both hot and cold conditions simultaneously.")]
            [UiTint("rgb(245, 85, 0)")]
            hotAndCold = 2,
            [UiName("Hot")]
            [UiInfo("Hot / inside.")]
            [UiTint("rgba(255, 0, 102, 1)")]
            hot = 3,
            [UiName("Adiabatic boundary")]
            [UiInfo("Boundary locations that don't transmit heat to or from the exterior.")]
            [UiTint("rgb(135, 149, 111)")]
            boundaryNeumann = 4,
            [UiName("Interior")]
            [UiInfo("Interior locations at which the temperatures are solved.")]
            [UiTint("rgb(50,105,195)")]
            interior = 5,
            /// <summary>
            /// Unset is -1, outside the 1 to 5 range of the real statuses, and it is what every
            /// reverse lookup returns for an unmatched colour.
            /// </summary>
            [UiName("Unspecified")]
            [UiInfo("Unspecified boundary status.")]
            [UiTint("rgb(150,150,150)")]
            unset = -1,
        }

        /// <summary>
        /// Looks for a grasshopper colour preset that matches the input color.
        /// Returns BS.unset if they can't be matched.
        /// </summary>
        /// <param name="color"></param>
        public static BS GetBSFromColor(Grasshopper2.Types.Colour.Colour color)
        {
            var etoCol = color.ToEto();
            // Only the red byte decides the status. The five presets have distinct reds (39, 245,
            // 255, 135, 50), so green, blue and alpha are ignored, and any colour with one of
            // these reds matches.
            switch (etoCol.Rb)
            {
                case 39:
                    return ColourIO.BS.cold;
                case 245:
                    return ColourIO.BS.hotAndCold;
                case 255:
                    return ColourIO.BS.hot;
                case 135:
                    return ColourIO.BS.boundaryNeumann;
                case 50:
                    return ColourIO.BS.interior;
                default:
                    return ColourIO.BS.unset;
            }
        }

        /// <summary>
        /// Looks for a grasshopper colour preset that matches the input color.
        /// Returns BS.unset if they can't be matched.
        /// </summary>
        /// <param name="color"></param>
        public static BS GetBSFromColor(System.Drawing.Color color)
        {
            // Same red-channel test as the Grasshopper colour overload, read straight from the
            // System.Drawing colour.
            switch(color.R)
            {
                case 39:
                    return ColourIO.BS.cold;
                case 245:
                    return ColourIO.BS.hotAndCold;
                case 255:
                    return ColourIO.BS.hot;
                case 135:
                    return ColourIO.BS.boundaryNeumann;
                case 50:
                    return ColourIO.BS.interior;
                default:
                    return ColourIO.BS.unset;
            }
        }

        public static Color BoundaryStatusToColor(BS bs)
        {
            // Casting to int lets the int overload hold the single colour table used for painting.
            return BoundaryStatusToColor((int)bs);
        }

        public static Color BoundaryStatusToColor(int bs)
        {
            // Every status is painted at alpha 150 of 255. Because the reverse lookups read only
            // red, the alpha plays no part when colours are read back.
            int alpha = 150;
            switch (bs)
            {
                case (int)BS.cold:
                    return Color.FromArgb(alpha, 39, 168, 247);
                case (int)BS.hotAndCold:
                    return Color.FromArgb(alpha, 245, 85, 0);
                case (int)BS.hot:
                    return Color.FromArgb(alpha, 255, 0, 129);
                case (int)BS.boundaryNeumann:
                    return Color.FromArgb(alpha, 135, 149, 111);
                case (int)BS.interior:
                    return Color.FromArgb(alpha, 50, 15, 145);
                default:
                    // Reached for -1 and for any int outside 1 to 5.
                    return Color.FromArgb(alpha, 150, 150, 150); // unset
            }
        }

        /// <summary>
        /// Attempts to match the colour to a BoundaryStatus. Golden truth in ColourIO.BoundaryStatusToColor.
        /// </summary>
        /// <param name="col"></param>
        public static int ColorToBoundaryStatus(System.Drawing.Color col)
        {
            // The reds here must stay in step with BoundaryStatusToColor. A preset whose red
            // changes there but not here would read back as unset.
            switch (col.R)
            {
                case 39:
                    return (int)BS.cold;
                case 245:
                    return (int)BS.hotAndCold;
                case 255:
                    return (int)BS.hot;
                case 135:
                    return (int)BS.boundaryNeumann;
                case 50:
                    return (int)BS.interior;
                default:
                    return (int)BS.unset;
            }
        }

        /// <summary>
        /// Attempts to match the colour to a BoundaryStatus. Golden truth in ColourIO.BoundaryStatusToColor.
        /// </summary>
        /// <param name="col"></param>
        public static int ColorToBoundaryStatus(Eto.Drawing.Color col)
        {
            // Same mapping as the System.Drawing overload, using Eto's red byte.
            switch (col.Rb)
            {
                case 39:
                    return (int)BS.cold;
                case 245:
                    return (int)BS.hotAndCold;
                case 255:
                    return (int)BS.hot;
                case 135:
                    return (int)BS.boundaryNeumann;
                case 50:
                    return (int)BS.interior;
                default:
                    return (int)BS.unset;
            }
        }

        public static int[] GetMaterialIndices(this Mesh mesh)
        {
            // The key is shared with SetMaterialIndices.
            var m = mesh.GetUserString("TRmesh_mi");
            if (m != null)
            {
                var matid = FromBase64<int>(m);
                // Stored data is used only when it has one entry per face. Otherwise the result is
                // all zeros: 12 faces with 10 stored ints gives twelve zeros. Malformed Base64
                // throws from Convert.FromBase64String.
                if (matid != null && matid.Length == mesh.Faces.Count)
                {
                    return matid;
                }
            }
            return Enumerable.Repeat(0, mesh.Faces.Count).ToArray();
        }

        public static void SetMaterialIndices(Mesh mesh, int[] materialIndices)
        {
            // Input that is null or of the wrong length is not rejected. The user string is
            // overwritten with one zero per face instead.
            if (materialIndices != null && materialIndices.Length == mesh.Faces.Count)
            {
                mesh.SetUserString("TRmesh_mi", ToBase64(materialIndices));
                return;
            }
            mesh.SetUserString("TRmesh_mi", ToBase64(Enumerable.Repeat(0, mesh.Faces.Count).ToArray())); // sets mesh array to zeroes if given data is wrong.
        }

        /// <summary>
        /// The order of the steps matters. Colds are written first, so a hot index that is already
        /// cold becomes hotAndCold. Naked marking runs last and never overwrites cold, hot or
        /// hotAndCold. Any index outside the vertex range throws IndexOutOfRangeException.
        /// </summary>
        public static void SetVertexColors(this Mesh m, IEnumerable<int> colds, IEnumerable<int> hots, bool naked)
        {
            BS[] bss = new BS[m.Vertices.Count];
            for (var i = 0; i < m.Vertices.Count; i++)
            {
                // With naked set, vertices start as interior and surface ones are later turned
                // into boundaryNeumann. Without it, unlisted vertices stay unset and paint grey.
                bss[i] = naked ? BS.interior : BS.unset;
            }

            foreach (var c in colds)
            {
                bss[c] = BS.cold;
            }

            foreach (var h in hots)
            {
                // Example: vertex 4 in both colds and hots ends as hotAndCold, and a vertex only
                // in hots ends as hot.
                if (bss[h] == BS.cold)
                {
                    bss[h] = BS.hotAndCold;
                }
                else
                {
                    bss[h] = BS.hot;
                }
            }

            if (naked)
            {
                // This throws unless every face is a quad, since it goes through
                // FindNakedTriangularFaces.
                var nakeds = Code.FindNakeds(m); // hashset, so containment will be fast

                foreach (var nako in nakeds)
                {
                    if (bss[nako] != BS.cold && bss[nako] != BS.hot && bss[nako] != BS.hotAndCold)
                    {
                        bss[nako] = BS.boundaryNeumann;
                    }
                }
            }
            // One colour per vertex, in vertex order, each from the int table via the enum
            // overload.
            m.VertexColors.SetColors(bss.Select(c => BoundaryStatusToColor(c)).ToArray());
        }

        /// <summary>
        /// Reinterprets the decoded bytes in the machine's byte order. A byte count not divisible
        /// by the size of T drops the trailing bytes, and null input gives an empty array, which
        /// GetMaterialIndices accepts only for a mesh with no faces.
        /// </summary>
        public static T[] FromBase64<T>(this string base64) where T : struct
        {
            if (base64 == null)
            {
                return Array.Empty<T>();
            }

            byte[] buffer = Convert.FromBase64String(base64);
            return MemoryMarshal.Cast<byte, T>(buffer).ToArray();
        }

        public static string ToBase64(int[] payload)
        {
            if (payload == null)
            {
                // Null becomes an empty string, which FromBase64 decodes to an empty array.
                return "";
            }

            // Four bytes per int, written by BitConverter in the machine's byte order, which is
            // how FromBase64<int> reads them back. Three ints give 12 bytes and a 16-character
            // string.
            byte[] buffer = new byte[payload.Length * 4];
            for (int i = 0; i < payload.Length; i++)
            {
                Array.Copy(BitConverter.GetBytes(payload[i]), 0, buffer, i * 4, 4);
            }
            return Convert.ToBase64String(buffer);
        }
    }
}
