/*
 * Stand-in: the native geometry form that the poissonvol replacement and the RhinoCommon
 * stand-in (Rhino.Runtime.Interop, Rhino.Runtime.InteropWrappers.SimpleArrayLine) share.
 * The C# side mirrors these structs field by field (sequential layout, 64-bit pointers).
 *
 * All memory is from malloc: Marshal.AllocHGlobal is malloc here, and Marshal.FreeHGlobal free.
 * - A mesh that C returns through an out pointer (rh_mesh **) is a fresh malloc'd struct with
 *   malloc'd arrays; the managed side takes it over and frees it (CreateFromNativePointer).
 * - A mesh handed in as a const pointer is read only.
 * - A mesh or line list handed in as a non-const pointer may be refilled by C: free the old
 *   arrays (rh_mesh_clear, rh_lines_clear) and store fresh malloc'd ones; the managed side reads
 *   the struct back afterwards.
 */
#ifndef RHNATIVE_H
#define RHNATIVE_H

typedef struct rh_mesh
{
    int vertex_count;
    double *vertices;     /* x, y, z per vertex */
    int face_count;
    int *faces;           /* a, b, c, d per face; a triangle has c == d */
    int color_count;      /* 0, or vertex_count */
    unsigned int *colors; /* ARGB per vertex */
    char *user_strings;   /* "key\tvalue\n" lines, NUL-terminated, or NULL */
} rh_mesh;

typedef struct rh_lines
{
    int count;
    double *coords;       /* from x, y, z, to x, y, z per line */
} rh_lines;

#endif
