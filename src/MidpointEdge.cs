namespace RenteTra
{
    /// <summary>
    /// Fields are stored as uint, so a negative index is reinterpreted as a large unsigned value.
    /// </summary>
    internal struct MidpointEdge
    {
        // two vertex indecies, the smaller first; the pair is the key of the dictionary
        public readonly uint A, B;

        public MidpointEdge(int vertex1Index, int vertex2Index)
        {
            A = (uint)Math.Min(vertex1Index, vertex2Index);
            B = (uint)Math.Max(vertex1Index, vertex2Index);
        }

        public override int GetHashCode()
        {
            // A is shifted left 16 bits and XORed with B, so pairs such as (0, 65536) and (1, 0)
            // collide and equal hashes do not imply equal edges.
            return ((int)A << 16) ^ (int)B;
        }

    }
}
