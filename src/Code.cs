/*
 * Finds the outer boundary of a tetrahedral mesh whose quad faces each hold the four corner
 * indices of one tetrahedron. FindNakedTriangularFaces counts how often each triangle occurs
 * across all tetrahedra, and FindNakeds collects the vertices of the triangles that occur only
 * once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper2;
using Rhino.Geometry;
using Grasshopper2.Doc;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using Grasshopper2.Components;
using System.Security.AccessControl;

namespace RenteTra
{
    internal class Code{


        /// <summary>
        /// Each tetrahedron contributes its four triangles. A triangle shared by two neighbours
        /// counts 2 and is internal, while one counted once lies on the surface. Empty input gives
        /// an empty list.
        /// </summary>
        public static List<Tuple<int, int, int>> FindNakedTriangularFaces(IEnumerable<MeshFace> tetIndices)
        {
            var faceCount = new Dictionary<Tuple<int, int, int>, int>();
            foreach (var tetIndex in tetIndices) // iterate over elements, i.e. tetrahedrons
            {
                // Throws on the first triangle face it meets, since such a face has no fourth
                // corner.
                if (tetIndex.IsQuad == false) {
                    throw new ArgumentException("Each tetrahedron must have exactly 4 vertex indices.");
                }
                int[][] faceIndices = {
                    new [] { tetIndex[0], tetIndex[1], tetIndex[2] },
                    new [] { tetIndex[0], tetIndex[1], tetIndex[3] },
                    new [] { tetIndex[0], tetIndex[2], tetIndex[3] },
                    new [] { tetIndex[1], tetIndex[2], tetIndex[3] }
                };

                foreach (var face in faceIndices)
                {
                    // Sorting makes the key ignore corner order: (9,2,5) from one tetrahedron and
                    // (5,9,2) from its neighbour both become (2,5,9) and are counted together.
                    Array.Sort(face);
                    var faceKey = Tuple.Create(face[0], face[1], face[2]);
                    if (faceCount.ContainsKey(faceKey))
                    {
                        faceCount[faceKey]++;
                    }
                    else
                    {
                        faceCount[faceKey] = 1;
                    }
                }
            }

            var result = faceCount.Where(kvp => kvp.Value == 1).Select(kvp => kvp.Key).ToList();
            return result;
        }


        public static HashSet<int> FindNakeds(Mesh m)
        {
            // Any non-quad face in the mesh makes this throw ArgumentException.
            var nakedTriFaces = FindNakedTriangularFaces(m.Faces);
            // The set drops repeats, so a vertex on several boundary triangles is listed once.
            HashSet<int> nakedIndices = new HashSet<int>();
            foreach (var tupl in nakedTriFaces)
            {
                nakedIndices.Add(tupl.Item1);
                nakedIndices.Add(tupl.Item2);
                nakedIndices.Add(tupl.Item3);
            }
            return nakedIndices;
        }
    }

}
