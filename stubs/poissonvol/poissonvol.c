/*
 * Stand-in for the native library "poissonvol", which this project cannot have. It is a small,
 * plain replacement that exports only what the plug-in calls:
 *  - sldmMalloc/sldmupdate/sldmsolve/sldmfree: steady heat conduction on a triangle surface mesh
 *    (linear triangle finite elements, conductivity per face material, Jacobi-preconditioned
 *    conjugate gradients); per-face flux -k grad u, isolines by marching triangles, the flux
 *    through every isoline and a mesh coloured by flux strength. TrySanitize welds a mesh.
 *  - poissonmallocvol/poissonsolve/...: the same on tetrahedra; hot vertices 20.0, cold -13.1.
 *  - leasestatic: stands in for the licence server and always refuses (code 20).
 *  - CutTetrahedralMesh(2), ExtractBoundaryMeshWithStats, qual, qualS, DihedralAngles,
 *    AspectRatios: tetrahedral mesh tools.
 * Every export returns 0 on success and non-zero on error, with a short message in errmsg
 * (1024 bytes) when it is not NULL: 1 bad input, 2 out of memory, 3 no convergence, 20 licence.
 * Meshes use the rh_mesh form of rhnative.h; a tet is a face (a,b,c,d) of 4 distinct indices,
 * a triangle a face with c == d.
 *
 * Definitions used (V volume, A area, l_i edge lengths):
 *  - qual, tet quality: 6*sqrt(2)*|V| / l_rms^3, l_rms = sqrt((l_1^2 + ... + l_6^2) / 6);
 *    1 for the regular tetrahedron, 0 for a flat one.
 *  - qualS, triangle quality: 4*sqrt(3)*A / (l_1^2 + l_2^2 + l_3^2); 1 for equilateral.
 *  - DihedralAngles: the interior angle (radians, 0..pi) between the two faces of a tet that
 *    meet at an edge; 6 per tet (a,b,c,d) in edge order ab, ac, ad, bc, bd, cd.
 *    The regular tetrahedron has acos(1/3) = 1.2310 at every edge.
 *  - AspectRatios: R / (3 r), circumradius over three times the inradius (r = 3V / total face
 *    area); 1 for the regular tetrahedron, +infinity for a flat one.
 */
#include <math.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#include "rhnative.h"

enum { ERR_INPUT = 1, ERR_MEMORY = 2, ERR_SOLVE = 3, LICENCE_REFUSED = 20 };

#define HOT_3D 20.0
#define COLD_3D (-13.1)

/* ------------------------------------------------------------------ helpers */

static int fail(char *errmsg, int code, const char *fmt, ...) __attribute__((format(printf, 3, 4)));
static int fail(char *errmsg, int code, const char *fmt, ...)
{
    if (errmsg) {
        va_list ap;
        va_start(ap, fmt);
        vsnprintf(errmsg, 1024, fmt, ap);
        va_end(ap);
    }
    return code;
}

/* malloc that never asks for 0 bytes, so arrays handed out are never NULL */
static void *alloc(size_t n) { return malloc(n ? n : 1); }

static int imin(int a, int b) { return a < b ? a : b; }
static int sgn(double x) { return (x > 0) - (x < 0); }

static void sub(double *r, const double *a, const double *b)
{
    for (int i = 0; i < 3; i++) r[i] = a[i] - b[i];
}

static double dot(const double *a, const double *b) { return a[0] * b[0] + a[1] * b[1] + a[2] * b[2]; }

static void cross(double *r, const double *a, const double *b)
{
    r[0] = a[1] * b[2] - a[2] * b[1];
    r[1] = a[2] * b[0] - a[0] * b[2];
    r[2] = a[0] * b[1] - a[1] * b[0];
}

/* n = (b - a) x (c - a), twice the area vector of triangle abc */
static void tri_normal(double *n, const double *a, const double *b, const double *c)
{
    double u[3], v[3];
    sub(u, b, a);
    sub(v, c, a);
    cross(n, u, v);
}

/* 6 times the signed volume of tet abcd */
static double tet_det(const double *a, const double *b, const double *c, const double *d)
{
    double n[3], w[3];
    tri_normal(n, a, b, c);
    sub(w, d, a);
    return dot(n, w);
}

static int cmp_ll(const void *a, const void *b)
{
    long long x = *(const long long *)a, y = *(const long long *)b;
    return (x > y) - (x < y);
}

/* key of the undirected edge ab among n vertices */
static long long edge_key(int a, int b, int n)
{
    return a < b ? (long long)a * n + b : (long long)b * n + a;
}

static int is_tet(const int *f)
{
    return f[0] != f[1] && f[0] != f[2] && f[0] != f[3] && f[1] != f[2] && f[1] != f[3] && f[2] != f[3];
}

/* ------------------------------------------------------------------ meshes */

static void mesh_clear(rh_mesh *m)
{
    free(m->vertices);
    free(m->faces);
    free(m->colors);
    free(m->user_strings);
    memset(m, 0, sizeof *m);
}

static void mesh_free(rh_mesh *m)
{
    if (m) {
        mesh_clear(m);
        free(m);
    }
}

static rh_mesh *mesh_new(int nv, int nf, int colors)
{
    rh_mesh *m = calloc(1, sizeof *m);
    if (!m) return NULL;
    m->vertices = alloc(3 * (size_t)nv * sizeof(double));
    m->faces = alloc(4 * (size_t)nf * sizeof(int));
    m->colors = colors ? alloc((size_t)nv * sizeof(unsigned)) : NULL;
    if (!m->vertices || !m->faces || (colors && !m->colors)) {
        mesh_free(m);
        return NULL;
    }
    m->vertex_count = nv;
    m->face_count = nf;
    m->color_count = colors ? nv : 0;
    return m;
}

/* refills the caller's mesh dst with the arrays of src and frees the src struct */
static void mesh_move(rh_mesh *dst, rh_mesh *src)
{
    mesh_clear(dst);
    *dst = *src;
    free(src);
}

static int has_colors(const rh_mesh *m)
{
    return m->colors && m->vertex_count > 0 && m->color_count == m->vertex_count;
}

/* pointers, counts and index ranges of a mesh handed in */
static int check_mesh(const rh_mesh *m, char *errmsg)
{
    if (!m) return fail(errmsg, ERR_INPUT, "mesh is NULL");
    if (m->vertex_count < 0 || m->face_count < 0) return fail(errmsg, ERR_INPUT, "mesh has negative counts");
    if ((m->vertex_count > 0 && !m->vertices) || (m->face_count > 0 && !m->faces))
        return fail(errmsg, ERR_INPUT, "mesh has no vertex or face array");
    for (size_t i = 0; i < 4 * (size_t)m->face_count; i++)
        if (m->faces[i] < 0 || m->faces[i] >= m->vertex_count)
            return fail(errmsg, ERR_INPUT, "face %d has a vertex index out of range", (int)(i / 4));
    return 0;
}

static int check_tets(const rh_mesh *m, char *errmsg)
{
    int rc = check_mesh(m, errmsg);
    for (int e = 0; !rc && e < m->face_count; e++)
        if (!is_tet(m->faces + 4 * (size_t)e))
            rc = fail(errmsg, ERR_INPUT, "face %d is not a tetrahedron (needs 4 distinct indices)", e);
    return rc;
}

/* A new mesh of nf faces f (npf = 3 or 4 ids each) into the ng points P with colours C (or
   NULL), keeping only the points used, in their order. */
static rh_mesh *compact(int ng, const double *P, const unsigned *C, int nf, const int *f, int npf)
{
    int *map = alloc((size_t)ng * sizeof(int)), nu = 0;
    if (!map) return NULL;
    for (int i = 0; i < ng; i++) map[i] = -1;
    for (size_t i = 0; i < (size_t)nf * npf; i++) map[f[i]] = -2;
    for (int i = 0; i < ng; i++)
        if (map[i] == -2) map[i] = nu++;
    rh_mesh *m = mesh_new(nu, nf, C != NULL);
    if (m) {
        for (int i = 0; i < ng; i++) {
            if (map[i] < 0) continue;
            memcpy(m->vertices + 3 * (size_t)map[i], P + 3 * (size_t)i, 3 * sizeof(double));
            if (C) m->colors[map[i]] = C[i];
        }
        for (size_t e = 0; e < (size_t)nf; e++)
            for (int k = 0; k < 4; k++) m->faces[4 * e + k] = map[f[npf * e + (k < npf ? k : npf - 1)]];
    }
    free(map);
    return m;
}

/* ------------------------------------------------------------------ sparse matrix, CG */

typedef struct csr {
    int n;
    int *ptr, *col; /* row starts (n + 1), column of every entry */
    double *val;
} csr_t;

/* sparsity pattern of the matrix coupling the npe vertices of each of the ne elements */
static int csr_build(csr_t *A, int n, int ne, int npe, const int *el)
{
    size_t m = (size_t)ne * npe * npe, nnz = 0, t = 0;
    long long *key = alloc(m * sizeof *key);
    if (!key) return -1;
    for (size_t e = 0; e < (size_t)ne; e++)
        for (int i = 0; i < npe; i++)
            for (int j = 0; j < npe; j++) key[t++] = (long long)el[e * npe + i] * n + el[e * npe + j];
    qsort(key, m, sizeof *key, cmp_ll);
    for (size_t i = 0; i < m; i++)
        if (i == 0 || key[i] != key[i - 1]) key[nnz++] = key[i];
    A->n = n;
    A->ptr = calloc((size_t)n + 1, sizeof(int));
    A->col = alloc(nnz * sizeof(int));
    A->val = alloc(nnz * sizeof(double));
    if (A->ptr && A->col && A->val) {
        for (size_t i = 0; i < nnz; i++) {
            A->col[i] = (int)(key[i] % n);
            A->ptr[key[i] / n + 1]++;
        }
        for (int i = 0; i < n; i++) A->ptr[i + 1] += A->ptr[i];
    }
    free(key);
    return A->ptr && A->col && A->val ? 0 : -1;
}

static double *csr_at(const csr_t *A, int r, int c)
{
    int lo = A->ptr[r], hi = A->ptr[r + 1] - 1;
    while (lo <= hi) {
        int mid = (lo + hi) / 2;
        if (A->col[mid] == c) return &A->val[mid];
        if (A->col[mid] < c) lo = mid + 1;
        else hi = mid - 1;
    }
    return NULL;
}

static void csr_mul(const csr_t *A, const double *x, double *y)
{
    for (int i = 0; i < A->n; i++) {
        double s = 0;
        for (int k = A->ptr[i]; k < A->ptr[i + 1]; k++) s += A->val[k] * x[A->col[k]];
        y[i] = s;
    }
}

/* Solves A x = 0 on the free rows (fixed[i] == 0 and a positive diagonal) by Jacobi-preconditioned
   conjugate gradients; the other entries of x are Dirichlet values and are kept. Returns 0 when
   converged (residual reduced by 1e-12), 1 when not, -1 when out of memory. */
static int pcg(const csr_t *A, const char *fixed, double *x, int *iters, double *resid)
{
    int n = A->n, maxit = 10 * n + 100, it = 0;
    double *w = alloc(5 * (size_t)n * sizeof *w);
    if (!w) return -1;
    double *r = w, *z = w + n, *p = w + 2 * n, *q = w + 3 * n, *dinv = w + 4 * n;
    for (int i = 0; i < n; i++) {
        double *d = csr_at(A, i, i);
        dinv[i] = (!fixed[i] && d && *d > 0) ? 1.0 / *d : 0.0;
    }
    csr_mul(A, x, q);
    double rz = 0, rr = 0;
    for (int i = 0; i < n; i++) {
        r[i] = dinv[i] > 0 ? -q[i] : 0.0;
        p[i] = z[i] = r[i] * dinv[i];
        rz += r[i] * z[i];
        rr += r[i] * r[i];
    }
    double tol = 1e-12 * sqrt(rr), rn = sqrt(rr);
    while (rn > tol && it < maxit) {
        double pq = 0, rz1 = 0;
        csr_mul(A, p, q);
        for (int i = 0; i < n; i++) {
            if (dinv[i] == 0) q[i] = 0;
            pq += p[i] * q[i];
        }
        if (!(pq > 0)) break;
        double alpha = rz / pq;
        rr = 0;
        for (int i = 0; i < n; i++) {
            x[i] += alpha * p[i];
            r[i] -= alpha * q[i];
            z[i] = r[i] * dinv[i];
            rr += r[i] * r[i];
            rz1 += r[i] * z[i];
        }
        double beta = rz1 / rz;
        for (int i = 0; i < n; i++) p[i] = z[i] + beta * p[i];
        rz = rz1;
        rn = sqrt(rr);
        it++;
    }
    csr_mul(A, x, q); /* true residual of the free rows */
    rr = 0;
    for (int i = 0; i < n; i++)
        if (dinv[i] > 0) rr += q[i] * q[i];
    *iters = it;
    *resid = sqrt(rr);
    free(w);
    return rn <= tol ? 0 : 1;
}

/* ------------------------------------------------------------------ linear finite elements */

/* Laplace problem div(k grad u) = 0 on triangles (npe 3) or tets (npe 4) */
typedef struct fem {
    int nv, ne, npe, nmat;
    double *xyz;  /* 3 per vertex */
    int *el, *mat; /* npe vertex ids and the material of every element */
    double *cond; /* conductivity per material */
    double *x;    /* Dirichlet values, then the solution */
    char *fixed;  /* 0 free, 1 Dirichlet, 2 on no element (stays 0) */
    csr_t A;
    int dirty, iters;
    double resid;
} fem_t;

static void fem_free(fem_t *f)
{
    if (!f) return;
    free(f->xyz);
    free(f->el);
    free(f->mat);
    free(f->cond);
    free(f->x);
    free(f->fixed);
    free(f->A.ptr);
    free(f->A.col);
    free(f->A.val);
    free(f);
}

/* the caller fills el and mat, then calls fem_setup */
static fem_t *fem_new(int nv, const double *xyz, int ne, int npe, int nmat)
{
    fem_t *f = calloc(1, sizeof *f);
    if (!f) return NULL;
    f->nv = nv;
    f->ne = ne;
    f->npe = npe;
    f->nmat = nmat;
    f->dirty = 1;
    f->xyz = alloc(3 * (size_t)nv * sizeof(double));
    f->el = alloc((size_t)ne * npe * sizeof(int));
    f->mat = alloc((size_t)ne * sizeof(int));
    f->cond = alloc((size_t)nmat * sizeof(double));
    f->x = calloc((size_t)nv + 1, sizeof(double));
    f->fixed = alloc((size_t)nv);
    if (!f->xyz || !f->el || !f->mat || !f->cond || !f->x || !f->fixed) {
        fem_free(f);
        return NULL;
    }
    memcpy(f->xyz, xyz, 3 * (size_t)nv * sizeof(double));
    for (int i = 0; i < nmat; i++) f->cond[i] = 1.0;
    return f;
}

static int fem_setup(fem_t *f)
{
    memset(f->fixed, 2, (size_t)f->nv);
    for (size_t i = 0; i < (size_t)f->ne * f->npe; i++) f->fixed[f->el[i]] = 0;
    return csr_build(&f->A, f->nv, f->ne, f->npe, f->el);
}

/* fixes vertex i at value; returns 0 (and leaves it at 0) if it is on no element */
static int fem_fix(fem_t *f, int i, double value)
{
    if (f->fixed[i] == 2) return 0;
    f->fixed[i] = 1;
    f->x[i] = value;
    return 1;
}

/* Gradients of the linear shape functions of element e (all zero if it is degenerate); returns
   its area (triangle) or volume (tet), 0 if degenerate. */
static double fem_grads(const fem_t *f, int e, double g[4][3])
{
    const int *v = f->el + (size_t)f->npe * e;
    const double *p0 = f->xyz + 3 * (size_t)v[0], *p1 = f->xyz + 3 * (size_t)v[1], *p2 = f->xyz + 3 * (size_t)v[2];
    memset(g, 0, 12 * sizeof(double));
    if (f->npe == 3) { /* grad phi_i = N x e_i / |N|^2, e_i the edge opposite vertex i */
        double ed[3][3], N[3];
        sub(ed[0], p2, p1);
        sub(ed[1], p0, p2);
        sub(ed[2], p1, p0);
        cross(N, ed[1], ed[2]);
        double n2 = dot(N, N);
        if (n2 == 0) return 0;
        for (int i = 0; i < 3; i++) {
            cross(g[i], N, ed[i]);
            for (int d = 0; d < 3; d++) g[i][d] /= n2;
        }
        return 0.5 * sqrt(n2);
    }
    double e1[3], e2[3], e3[3]; /* rows of the inverse Jacobian */
    sub(e1, p1, p0);
    sub(e2, p2, p0);
    sub(e3, f->xyz + 3 * (size_t)v[3], p0);
    cross(g[1], e2, e3);
    cross(g[2], e3, e1);
    cross(g[3], e1, e2);
    double det = dot(e1, g[1]);
    if (det == 0) {
        memset(g, 0, 12 * sizeof(double));
        return 0;
    }
    for (int d = 0; d < 3; d++) {
        g[1][d] /= det;
        g[2][d] /= det;
        g[3][d] /= det;
        g[0][d] = -(g[1][d] + g[2][d] + g[3][d]);
    }
    return fabs(det) / 6;
}

static void fem_assemble(fem_t *f)
{
    memset(f->A.val, 0, (size_t)f->A.ptr[f->nv] * sizeof(double));
    for (int e = 0; e < f->ne; e++) {
        double g[4][3], w = fem_grads(f, e, g) * f->cond[f->mat[e]];
        const int *v = f->el + (size_t)f->npe * e;
        if (w == 0) continue;
        for (int i = 0; i < f->npe; i++)
            for (int j = 0; j < f->npe; j++) *csr_at(&f->A, v[i], v[j]) += w * dot(g[i], g[j]);
    }
}

static int fem_solve(fem_t *f, char *errmsg)
{
    if (f->dirty) fem_assemble(f);
    f->dirty = 0;
    for (int i = 0; i < f->nv; i++)
        if (f->fixed[i] != 1) f->x[i] = 0.0;
    int rc = pcg(&f->A, f->fixed, f->x, &f->iters, &f->resid);
    if (rc < 0) return fail(errmsg, ERR_MEMORY, "out of memory");
    if (rc > 0)
        return fail(errmsg, ERR_SOLVE, "conjugate gradients did not converge (%d iterations, residual %g)",
                    f->iters, f->resid);
    return 0;
}

/* ------------------------------------------------------------------ 2D solver (sldm) */

typedef struct edge {
    long long key;
    int face;
} edge_t;

typedef struct sldm {
    fem_t *f;
    edge_t *edges; /* 3 per face, sorted by key: which faces share an edge */
} sldm_t;

static int cmp_edge(const void *a, const void *b)
{
    return cmp_ll(&((const edge_t *)a)->key, &((const edge_t *)b)->key);
}

int sldmMalloc(const rh_mesh *mesh, const int *tRefs, int method, void **outHandle, char *errmsg)
{
    (void)method;
    if (outHandle) *outHandle = NULL;
    if (!mesh || !tRefs || !outHandle) return fail(errmsg, ERR_INPUT, "sldmMalloc: NULL mesh, tRefs or outHandle");
    int rc = check_mesh(mesh, errmsg), nv = mesh->vertex_count, nf = mesh->face_count, maxref = 0, nfix = 0;
    if (rc) return rc;
    if (nf == 0) return fail(errmsg, ERR_INPUT, "the mesh has no faces");
    for (int e = 0; e < nf; e++) {
        if (mesh->faces[4 * e + 2] != mesh->faces[4 * e + 3])
            return fail(errmsg, ERR_INPUT, "face %d is a quad: needs a pure triangle mesh", e);
        if (tRefs[e] < 0) return fail(errmsg, ERR_INPUT, "negative material index %d at face %d", tRefs[e], e);
        if (tRefs[e] > maxref) maxref = tRefs[e];
    }
    sldm_t *g = calloc(1, sizeof *g);
    fem_t *f = g ? fem_new(nv, mesh->vertices, nf, 3, maxref + 1) : NULL;
    edge_t *ed = alloc(3 * (size_t)nf * sizeof *ed);
    if (f)
        for (int e = 0; e < nf; e++) {
            memcpy(f->el + 3 * e, mesh->faces + 4 * e, 3 * sizeof(int));
            f->mat[e] = tRefs[e];
        }
    if (!g || !f || !ed || fem_setup(f)) {
        fem_free(f);
        free(g);
        free(ed);
        return fail(errmsg, ERR_MEMORY, "out of memory");
    }
    if (has_colors(mesh))
        for (int i = 0; i < nv; i++) { /* red byte: 39 cold (0.0), 255 hot (1.0), else free */
            unsigned red = (mesh->colors[i] >> 16) & 0xFF;
            if (red == 39 || red == 255) nfix += fem_fix(f, i, red == 255 ? 1.0 : 0.0);
        }
    if (nfix == 0) {
        fem_free(f);
        free(g);
        free(ed);
        return fail(errmsg, ERR_INPUT, "no fixed vertex: colour vertices cold (red 39) or hot (red 255)");
    }
    for (int e = 0; e < nf; e++)
        for (int i = 0; i < 3; i++) {
            ed[3 * e + i].key = edge_key(f->el[3 * e + i], f->el[3 * e + (i + 1) % 3], nv);
            ed[3 * e + i].face = e;
        }
    qsort(ed, 3 * (size_t)nf, sizeof *ed, cmp_edge);
    g->f = f;
    g->edges = ed;
    *outHandle = g;
    return 0;
}

int sldmupdate(void *gv, const double *newConds, int length, char *errmsg)
{
    sldm_t *g = gv;
    if (!g || !newConds) return fail(errmsg, ERR_INPUT, "sldmupdate: NULL handle or conductivities");
    if (length < g->f->nmat)
        return fail(errmsg, ERR_INPUT, "%d conductivities given, but material index %d is used", length, g->f->nmat - 1);
    for (int i = 0; i < length; i++)
        if (!(newConds[i] > 0)) return fail(errmsg, ERR_INPUT, "conductivity %d is not positive", i);
    memcpy(g->f->cond, newConds, (size_t)g->f->nmat * sizeof(double));
    g->f->dirty = 1;
    return 0;
}

void sldmfree(void *gv)
{
    sldm_t *g = gv;
    if (!g) return;
    fem_free(g->f);
    free(g->edges);
    free(g);
}

/* An edge ab lying exactly on isovalue c is reported only by the lowest-numbered face beside it
   whose third vertex is above c. */
static int edge_owner(const sldm_t *g, int e, int a, int b, double c)
{
    const fem_t *f = g->f;
    long long key = edge_key(a, b, f->nv);
    int lo = 0, hi = 3 * f->ne;
    while (lo < hi) { /* first edge with this key */
        int mid = lo + (hi - lo) / 2;
        if (g->edges[mid].key < key) lo = mid + 1;
        else hi = mid;
    }
    for (; lo < 3 * f->ne && g->edges[lo].key == key; lo++) {
        int o = g->edges[lo].face;
        const int *w = f->el + 3 * (size_t)o;
        int third = w[0] != a && w[0] != b ? w[0] : w[1] != a && w[1] != b ? w[1] : w[2];
        if (o < e && f->x[third] > c) return 0;
    }
    return 1;
}

/* Marching triangles: the segment of the isoline u = c in face e, 0 if there is none. A vertex
   counts as above when u > c, so vertices exactly at c count as below. */
static int face_iso(const sldm_t *g, int e, double c, double seg[6])
{
    const fem_t *f = g->f;
    const int *v = f->el + 3 * (size_t)e;
    const double *u = f->x;
    int up[3], nup = 0, l = 0;
    for (int i = 0; i < 3; i++) nup += up[i] = u[v[i]] > c;
    if (nup == 0 || nup == 3) return 0;
    while (up[l] != (nup == 1)) l++; /* the vertex alone on its side */
    int j1 = v[(l + 1) % 3], j2 = v[(l + 2) % 3];
    if (nup == 1 && u[j1] == c && u[j2] == c && !edge_owner(g, e, j1, j2, c)) return 0;
    const double *pl = f->xyz + 3 * (size_t)v[l];
    for (int k = 0; k < 2; k++) {
        int j = k ? j2 : j1;
        const double *pj = f->xyz + 3 * (size_t)j;
        double t = (c - u[v[l]]) / (u[j] - u[v[l]]);
        for (int d = 0; d < 3; d++) seg[3 * k + d] = pl[d] + t * (pj[d] - pl[d]);
    }
    return seg[0] != seg[3] || seg[1] != seg[4] || seg[2] != seg[5];
}

int sldmsolve(void *gv, double *solutions, int length, const double *isovalues, int nisovalues, rh_lines *lineArray,
              double *heatFlux, int lengthhf, double *cumHeatFluxes, rh_mesh *heatFluxMesh, char *errmsg)
{
    sldm_t *g = gv;
    if (!g || !solutions || !lineArray || !heatFlux || !heatFluxMesh)
        return fail(errmsg, ERR_INPUT, "sldmsolve: NULL handle or output");
    if (nisovalues < 0 || (nisovalues > 0 && (!isovalues || !cumHeatFluxes)))
        return fail(errmsg, ERR_INPUT, "sldmsolve: bad isovalue arrays");
    fem_t *f = g->f;
    if (length != f->nv) return fail(errmsg, ERR_INPUT, "solutions has %d entries, the mesh %d vertices", length, f->nv);
    if (lengthhf != 3 * f->ne)
        return fail(errmsg, ERR_INPUT, "heatFlux has %d entries, needs 3 per face (%d)", lengthhf, 3 * f->ne);
    int rc = fem_solve(f, errmsg);
    if (rc) return rc;

    double qmax = 0, seg[6]; /* flux q = -k grad u per face */
    for (int e = 0; e < f->ne; e++) {
        double gr[4][3], *q = heatFlux + 3 * (size_t)e;
        const int *v = f->el + 3 * (size_t)e;
        fem_grads(f, e, gr);
        for (int d = 0; d < 3; d++)
            q[d] = -f->cond[f->mat[e]] * (f->x[v[0]] * gr[0][d] + f->x[v[1]] * gr[1][d] + f->x[v[2]] * gr[2][d]);
        qmax = fmax(qmax, sqrt(dot(q, q)));
    }

    size_t nseg = 0; /* isolines: count, then fill and add up the flux through each */
    for (int k = 0; k < nisovalues; k++)
        for (int e = 0; e < f->ne; e++) nseg += face_iso(g, e, isovalues[k], seg);
    double *coords = alloc(6 * nseg * sizeof(double)), *s = coords;
    rh_mesh *hm = mesh_new(3 * f->ne, f->ne, 1);
    if (!coords || !hm) {
        free(coords);
        mesh_free(hm);
        return fail(errmsg, ERR_MEMORY, "out of memory");
    }
    for (int k = 0; k < nisovalues; k++) {
        cumHeatFluxes[k] = 0;
        for (int e = 0; e < f->ne; e++) {
            if (!face_iso(g, e, isovalues[k], s)) continue;
            const int *v = f->el + 3 * (size_t)e;
            double n[3], d[3], m[3];
            tri_normal(n, f->xyz + 3 * (size_t)v[0], f->xyz + 3 * (size_t)v[1], f->xyz + 3 * (size_t)v[2]);
            sub(d, s + 3, s);
            cross(m, n, d); /* |n| |d| times the unit normal of the segment within the face */
            if (dot(n, n) > 0) cumHeatFluxes[k] += fabs(dot(heatFlux + 3 * (size_t)e, m)) / sqrt(dot(n, n));
            s += 6;
        }
    }

    /* flux mesh: every face with its own 3 vertices, coloured blue (0) to red (max |q|) */
    for (int e = 0; e < f->ne; e++) {
        const double *q = heatFlux + 3 * (size_t)e;
        unsigned red = qmax > 0 ? (unsigned)lround(255.0 * sqrt(dot(q, q)) / qmax) : 0;
        for (int i = 0; i < 3; i++) {
            memcpy(hm->vertices + 9 * (size_t)e + 3 * i, f->xyz + 3 * (size_t)f->el[3 * e + i], 3 * sizeof(double));
            hm->colors[3 * e + i] = 0xFF000000u | red << 16 | (255 - red);
            hm->faces[4 * e + i] = 3 * e + i;
        }
        hm->faces[4 * e + 3] = 3 * e + 2;
    }

    memcpy(solutions, f->x, (size_t)f->nv * sizeof(double));
    free(lineArray->coords);
    lineArray->coords = coords;
    lineArray->count = (int)nseg;
    mesh_move(heatFluxMesh, hm);
    return 0;
}

/* ------------------------------------------------------------------ TrySanitize */

typedef struct ord {
    double key;
    int i;
} ord_t;

static int cmp_ord(const void *a, const void *b)
{
    double x = ((const ord_t *)a)->key, y = ((const ord_t *)b)->key;
    return (x > y) - (x < y);
}

static int find(int *root, int i)
{
    while (root[i] != i) i = root[i] = root[root[i]];
    return i;
}

int TrySanitize(const rh_mesh *mesh, int *ec, rh_mesh **outResult, char *errmsg)
{
    if (outResult) *outResult = NULL;
    if (!ec || !outResult) return fail(errmsg, ERR_INPUT, "TrySanitize: NULL ec or outResult");
    *ec = 1;
    int rc = check_mesh(mesh, errmsg);
    if (rc) return rc;
    int nv = mesh->vertex_count, nf = mesh->face_count, nn = 0;
    const double *P = mesh->vertices;
    double lo[3] = { HUGE_VAL, HUGE_VAL, HUGE_VAL }, hi[3] = { -HUGE_VAL, -HUGE_VAL, -HUGE_VAL }, diag = 0;
    for (int i = 0; i < nv; i++)
        for (int d = 0; d < 3; d++) {
            lo[d] = fmin(lo[d], P[3 * i + d]);
            hi[d] = fmax(hi[d], P[3 * i + d]);
        }
    for (int d = 0; nv > 0 && d < 3; d++) diag += (hi[d] - lo[d]) * (hi[d] - lo[d]);
    double tol = 1e-9 * sqrt(diag), dir[3] = { 0.4082482904638631, 0.5773502691896258, 0.7071067811865476 };

    ord_t *ord = alloc((size_t)nv * sizeof *ord);
    int *root = alloc((size_t)nv * sizeof(int)), *id = alloc((size_t)nv * sizeof(int));
    rh_mesh *m = NULL;
    if (ord && root && id) {
        /* sweep along a generic direction (1, sqrt 2, sqrt 3)/sqrt 6; every group of points within
           tol of each other joins its lowest index */
        for (int i = 0; i < nv; i++) {
            ord[i].key = dot(P + 3 * i, dir);
            ord[i].i = root[i] = i;
        }
        qsort(ord, (size_t)nv, sizeof *ord, cmp_ord);
        for (int a = 0; a < nv; a++)
            for (int b = a + 1; b < nv && ord[b].key - ord[a].key <= tol; b++) {
                double d[3];
                sub(d, P + 3 * ord[a].i, P + 3 * ord[b].i);
                if (dot(d, d) > tol * tol) continue;
                int ra = find(root, ord[a].i), rb = find(root, ord[b].i);
                if (ra < rb) root[rb] = ra;
                else root[ra] = rb;
            }
        for (int i = 0; i < nv; i++) {
            int r = find(root, i);
            id[i] = r == i ? nn++ : id[r];
        }
        m = mesh_new(nn, nf, has_colors(mesh));
    }
    if (m) {
        for (int i = 0; i < nv; i++) {
            if (root[i] != i) continue;
            memcpy(m->vertices + 3 * (size_t)id[i], P + 3 * (size_t)i, 3 * sizeof(double));
            if (m->colors) m->colors[id[i]] = mesh->colors[i];
        }
        for (size_t k = 0; k < 4 * (size_t)nf; k++) m->faces[k] = id[mesh->faces[k]];
        if (mesh->user_strings && !(m->user_strings = strdup(mesh->user_strings))) {
            mesh_free(m);
            m = NULL;
        }
    }
    free(ord);
    free(root);
    free(id);
    if (!m) return fail(errmsg, ERR_MEMORY, "out of memory");
    *outResult = m;
    *ec = 0;
    return 0;
}

/* ------------------------------------------------------------------ 3D solver */

int poissonmallocvol(int nv, const double *v, int ntet, const int *tets, const int *tetrefs, int nk, const double *k,
                     int nhot, const int *hots, int ncold, const int *colds, double docTol, int *li, char *message,
                     void **handle, char *errmsg)
{
    char why[200] = "";
    (void)docTol; /* degeneracy is judged relative to the tet's own size instead */
    if (li) *li = LICENCE_REFUSED;
    if (handle) *handle = NULL;
    if (!v || !tets || !tetrefs || !k || !li || !handle || (nhot > 0 && !hots) || (ncold > 0 && !colds))
        snprintf(why, sizeof why, "NULL pointer argument");
    else if (nv <= 0 || ntet <= 0 || nk <= 0 || nhot < 0 || ncold < 0)
        snprintf(why, sizeof why, "bad counts (nv %d, ntet %d, nk %d, nhot %d, ncold %d)", nv, ntet, nk, nhot, ncold);
    else if (nhot + ncold == 0)
        snprintf(why, sizeof why, "no fixed vertex (no hot and no cold vertices)");
    for (int i = 0; !why[0] && i < nk; i++)
        if (!(k[i] > 0)) snprintf(why, sizeof why, "conductivity %d is not positive", i);
    for (int i = 0; !why[0] && i < nhot + ncold; i++) {
        int h = i < nhot ? hots[i] : colds[i - nhot];
        if (h < 0 || h >= nv) snprintf(why, sizeof why, "%s vertex index %d out of range", i < nhot ? "hot" : "cold", h);
    }
    for (int t = 0; !why[0] && t < ntet; t++) {
        const int *w = tets + 4 * (size_t)t;
        double l2 = 0, d[3];
        for (int i = 0; i < 4; i++)
            if (w[i] < 0 || w[i] >= nv) snprintf(why, sizeof why, "wrong tet index %d in tet %d", w[i], t);
        if (why[0]) break;
        if (tetrefs[t] < 0 || tetrefs[t] >= nk)
            snprintf(why, sizeof why, "tetref %d of tet %d is not in 0..%d", tetrefs[t], t, nk - 1);
        for (int i = 0; i < 4; i++)
            for (int j = i + 1; j < 4; j++) {
                sub(d, v + 3 * (size_t)w[i], v + 3 * (size_t)w[j]);
                l2 = fmax(l2, dot(d, d));
            }
        double det = tet_det(v + 3 * (size_t)w[0], v + 3 * (size_t)w[1], v + 3 * (size_t)w[2], v + 3 * (size_t)w[3]);
        if (!why[0] && !(fabs(det) > 1e-12 * l2 * sqrt(l2)))
            snprintf(why, sizeof why, "degenerate tet %d (zero volume)", t);
    }
    if (why[0]) {
        if (message) snprintf(message, 2000, "refused: %s", why);
        return fail(errmsg, ERR_INPUT, "%s", why);
    }
    fem_t *f = fem_new(nv, v, ntet, 4, nk);
    if (f) {
        memcpy(f->el, tets, 4 * (size_t)ntet * sizeof(int));
        memcpy(f->mat, tetrefs, (size_t)ntet * sizeof(int));
        memcpy(f->cond, k, (size_t)nk * sizeof(double));
    }
    if (!f || fem_setup(f)) {
        fem_free(f);
        if (message) snprintf(message, 2000, "refused: out of memory");
        return fail(errmsg, ERR_MEMORY, "out of memory");
    }
    for (int i = 0; i < ncold; i++) fem_fix(f, colds[i], COLD_3D);
    for (int i = 0; i < nhot; i++) fem_fix(f, hots[i], HOT_3D); /* hot wins */
    if (message) snprintf(message, 2000, "ok: %d vertices, %d tets, %d materials", nv, ntet, nk);
    *handle = f;
    return 0;
}

int poissonsolve(void *handle, double *solutions, char *errmsg)
{
    fem_t *f = handle;
    if (!f || !solutions) return fail(errmsg, ERR_INPUT, "poissonsolve: NULL handle or solutions");
    int rc = fem_solve(f, errmsg);
    if (!rc) memcpy(solutions, f->x, (size_t)f->nv * sizeof(double));
    return rc;
}

int poissonresetconductivities(void *handle, const double *k, char *message, char *errmsg)
{
    fem_t *f = handle;
    if (!f || !k) return fail(errmsg, ERR_INPUT, "poissonresetconductivities: NULL handle or conductivities");
    for (int i = 0; i < f->nmat; i++)
        if (!(k[i] > 0)) {
            if (message) snprintf(message, 2000, "refused: conductivity %d is not positive", i);
            return fail(errmsg, ERR_INPUT, "conductivity %d is not positive", i);
        }
    memcpy(f->cond, k, (size_t)f->nmat * sizeof(double));
    f->dirty = 1;
    if (message) snprintf(message, 2000, "ok");
    return 0;
}

void poissonfree(void *handle) { fem_free(handle); }

int poissoninfo(void *handle, char *errmsg)
{
    if (!handle) return fail(errmsg, -1, "poissoninfo: NULL handle");
    return ((fem_t *)handle)->iters;
}

int poissonresid(void *handle, double *outResid, char *errmsg)
{
    if (!handle || !outResid) return fail(errmsg, ERR_INPUT, "poissonresid: NULL handle or outResid");
    *outResid = ((fem_t *)handle)->resid;
    return 0;
}

/* ------------------------------------------------------------------ licence */

int leasestatic(unsigned long long *bl, unsigned long long *el, char *message, const char *payload, int payloadsize,
                char *errmsg)
{
    (void)payload;
    (void)payloadsize;
    if (bl) *bl = 0;
    if (el) *el = 0;
    if (message) snprintf(message, 2000, "No licence: this build has no licence server (stand-in refuses).");
    return fail(errmsg, LICENCE_REFUSED, "licence refused (code %d)", LICENCE_REFUSED);
}

/* ------------------------------------------------------------------ cutting a tet mesh */

typedef struct cutter {
    int nv, type;
    const double *s;    /* value per original vertex */
    long long *keys;    /* sorted crossing edges; edge i gives the new vertex nv + i */
    int nkeys;
    double *P;          /* coordinates of the original and the new vertices */
    int orient;         /* sign of the determinant of the tet being split */
    int *tets, ntets;   /* kept tets, 4 vertex ids each */
    int *tris, ntris;   /* zero-level triangles, 3 ids each */
} cutter_t;

typedef struct face3 {
    int key[3], tri[3]; /* sorted and oriented vertex ids of a tet face */
} face3_t;

static int cmp_face3(const void *a, const void *b)
{
    const int *x = ((const face3_t *)a)->key, *y = ((const face3_t *)b)->key;
    for (int i = 0; i < 3; i++)
        if (x[i] != y[i]) return (x[i] > y[i]) - (x[i] < y[i]);
    return 0;
}

static void face3_set(face3_t *f, int a, int b, int c)
{
    f->tri[0] = f->key[0] = a;
    f->tri[1] = f->key[1] = b;
    f->tri[2] = f->key[2] = c;
    for (int i = 0; i < 2; i++)
        for (int j = 0; j < 2 - i; j++)
            if (f->key[j] > f->key[j + 1]) {
                int t = f->key[j];
                f->key[j] = f->key[j + 1];
                f->key[j + 1] = t;
            }
}

static const double *cut_p(const cutter_t *c, int i) { return c->P + 3 * (size_t)i; }

static int cut_point(const cutter_t *c, int a, int b)
{
    long long key = edge_key(a, b, c->nv);
    const long long *k = bsearch(&key, c->keys, (size_t)c->nkeys, sizeof key, cmp_ll);
    return c->nv + (int)(k - c->keys);
}

/* keeps tet abde if its side is wanted, oriented like the tet being split */
static void put_tet(cutter_t *c, int a, int b, int d, int e, int side)
{
    if ((c->type == 2 && side < 0) || (c->type == 3 && side > 0)) return;
    if (sgn(tet_det(cut_p(c, a), cut_p(c, b), cut_p(c, d), cut_p(c, e))) * c->orient < 0) {
        int t = b;
        b = d;
        d = t;
    }
    int *t = c->tets + 4 * (size_t)c->ntets++;
    t[0] = a;
    t[1] = b;
    t[2] = d;
    t[3] = e;
}

/* pyramid over the quad q (in cyclic order) with apex t: two tets; the quad is split along the
   diagonal through its lowest vertex id, so that neighbouring pieces agree */
static void put_pyramid(cutter_t *c, const int *q, int t, int side)
{
    int m = 0;
    for (int i = 1; i < 4; i++)
        if (q[i] < q[m]) m = i;
    put_tet(c, q[m], q[(m + 1) % 4], q[(m + 2) % 4], t, side);
    put_tet(c, q[m], q[(m + 2) % 4], q[(m + 3) % 4], t, side);
}

/* prism of triangles v[0..2] and v[3..5] (v[i] joined to v[i+3]): three tets, every quad face
   split along the diagonal through its lowest vertex id (Dompierre et al.) */
static void put_prism(cutter_t *c, const int *v, int side)
{
    int m = 0, w[6];
    for (int i = 1; i < 6; i++)
        if (v[i] < v[m]) m = i;
    for (int k = 0; k < 3; k++) { /* relabel so that w[0] is the lowest */
        w[k] = v[(m % 3 + k) % 3 + (m < 3 ? 0 : 3)];
        w[k + 3] = v[(m % 3 + k) % 3 + (m < 3 ? 3 : 0)];
    }
    if (imin(w[1], w[5]) < imin(w[2], w[4])) {
        put_tet(c, w[0], w[1], w[2], w[5], side);
        put_tet(c, w[0], w[1], w[5], w[4], side);
    } else {
        put_tet(c, w[0], w[1], w[2], w[4], side);
        put_tet(c, w[0], w[4], w[2], w[5], side);
    }
    put_tet(c, w[0], w[4], w[5], w[3], side);
}

/* zero-level triangle abd, its normal turned towards ref when want > 0, away when want < 0 */
static void put_tri(cutter_t *c, int a, int b, int d, const double *ref, int want)
{
    double n[3], r[3];
    tri_normal(n, cut_p(c, a), cut_p(c, b), cut_p(c, d));
    sub(r, ref, cut_p(c, a));
    int *t = c->tris + 3 * (size_t)c->ntris++;
    t[0] = a;
    t[1] = dot(n, r) * want < 0 ? d : b;
    t[2] = dot(n, r) * want < 0 ? b : d;
}

static void put_quad(cutter_t *c, const int *q, const double *ref)
{
    int m = 0;
    for (int i = 1; i < 4; i++)
        if (q[i] < q[m]) m = i;
    put_tri(c, q[m], q[(m + 1) % 4], q[(m + 2) % 4], ref, 1);
    put_tri(c, q[m], q[(m + 2) % 4], q[(m + 3) % 4], ref, 1);
}

/* splits one tet by the zero level (marching tetrahedra) */
static void cut_tet(cutter_t *c, const int *v)
{
    int P[4], N[4], Z[4], np = 0, nn = 0, nz = 0;
    for (int i = 0; i < 4; i++) {
        int s = sgn(c->s[v[i]]);
        if (s > 0) P[np++] = v[i];
        else if (s < 0) N[nn++] = v[i];
        else Z[nz++] = v[i];
    }
    c->orient = sgn(tet_det(cut_p(c, v[0]), cut_p(c, v[1]), cut_p(c, v[2]), cut_p(c, v[3])));
    if (!np || !nn) { /* not crossed: the side of its non-zero values, positive if all are 0 */
        put_tet(c, v[0], v[1], v[2], v[3], nn ? -1 : 1);
        return;
    }
    const double *pos = cut_p(c, P[0]); /* zero-level triangles face the positive side */
    int l = np == 1 ? P[0] : N[0], *o = np == 1 ? N : P, side = np == 1 ? 1 : -1;
    if (nz == 0 && (np == 1 || nn == 1)) { /* one vertex against three: tet + prism */
        int w[6] = { cut_point(c, l, o[0]), cut_point(c, l, o[1]), cut_point(c, l, o[2]), o[0], o[1], o[2] };
        put_tet(c, l, w[0], w[1], w[2], side);
        put_prism(c, w, -side);
        put_tri(c, w[0], w[1], w[2], pos, 1);
    } else if (nz == 0) { /* two against two: two prisms */
        int ac = cut_point(c, P[0], N[0]), ad = cut_point(c, P[0], N[1]);
        int bc = cut_point(c, P[1], N[0]), bd = cut_point(c, P[1], N[1]);
        int wp[6] = { P[0], ac, ad, P[1], bc, bd }, wn[6] = { N[0], ac, bc, N[1], ad, bd }, q[4] = { ac, bc, bd, ad };
        put_prism(c, wp, 1);
        put_prism(c, wn, -1);
        put_quad(c, q, pos);
    } else if (nz == 1) { /* a zero vertex, one against two: tet + pyramid */
        int ca = cut_point(c, l, o[0]), cb = cut_point(c, l, o[1]), q[4] = { o[0], o[1], cb, ca };
        put_tet(c, l, Z[0], ca, cb, side);
        put_pyramid(c, q, Z[0], -side);
        put_tri(c, Z[0], ca, cb, pos, 1);
    } else { /* two zero vertices, one against one: two tets */
        int m = cut_point(c, P[0], N[0]);
        put_tet(c, P[0], m, Z[0], Z[1], 1);
        put_tet(c, N[0], m, Z[0], Z[1], -1);
        put_tri(c, Z[0], Z[1], m, pos, 1);
    }
}

/* hmin and hmax (permissible edge lengths) are not used: this stand-in splits, it does not remesh */
int CutTetrahedralMesh(const rh_mesh *mesh, const double *values, int type, double hmin, double hmax, rh_mesh *iso,
                       rh_mesh **outResult, char *errmsg)
{
    (void)hmin;
    (void)hmax;
    if (outResult) *outResult = NULL;
    if (!mesh || !values || !iso || !outResult) return fail(errmsg, ERR_INPUT, "CutTetrahedralMesh: NULL argument");
    if (type != 0 && type != 2 && type != 3) return fail(errmsg, ERR_INPUT, "cut type %d is not 0, 2 or 3", type);
    int rc = check_mesh(mesh, errmsg), nv = mesh->vertex_count, nt = mesh->face_count, ntet = 0;
    if (rc) return rc;
    for (int e = 0; e < nt; e++) ntet += is_tet(mesh->faces + 4 * (size_t)e);
    if (ntet == 0) {
        fail(errmsg, 0, "nothing to cut: the mesh has no tetrahedra");
        return 0;
    }
    if (ntet != nt) return check_tets(mesh, errmsg);

    cutter_t c = { .nv = nv, .type = type, .s = values };
    int cols = has_colors(mesh), nz = 0;
    c.keys = alloc(6 * (size_t)nt * sizeof(long long));
    c.tets = alloc(24 * (size_t)nt * sizeof(int));
    c.tris = alloc(18 * (size_t)nt * sizeof(int));
    face3_t *zf = alloc(4 * (size_t)nt * sizeof *zf);
    unsigned *C = NULL;
    rh_mesh *res = NULL, *isom = NULL;
    if (!c.keys || !c.tets || !c.tris || !zf) goto done;

    for (int e = 0; e < nt; e++) { /* crossing edges, one new vertex each */
        const int *v = mesh->faces + 4 * (size_t)e;
        for (int i = 0; i < 4; i++)
            for (int j = i + 1; j < 4; j++)
                if (sgn(values[v[i]]) * sgn(values[v[j]]) < 0) c.keys[c.nkeys++] = edge_key(v[i], v[j], nv);
    }
    qsort(c.keys, (size_t)c.nkeys, sizeof(long long), cmp_ll);
    int nk = 0;
    for (int i = 0; i < c.nkeys; i++)
        if (i == 0 || c.keys[i] != c.keys[i - 1]) c.keys[nk++] = c.keys[i];
    c.nkeys = nk;
    c.P = alloc(3 * ((size_t)nv + nk) * sizeof(double));
    C = cols ? alloc(((size_t)nv + nk) * sizeof(unsigned)) : NULL;
    if (!c.P || (cols && !C)) goto done;
    memcpy(c.P, mesh->vertices, 3 * (size_t)nv * sizeof(double));
    if (cols) memcpy(C, mesh->colors, (size_t)nv * sizeof(unsigned));
    for (int i = 0; i < nk; i++) {
        int a = (int)(c.keys[i] / nv), b = (int)(c.keys[i] % nv);
        double t = values[a] / (values[a] - values[b]);
        for (int d = 0; d < 3; d++) c.P[3 * ((size_t)nv + i) + d] = c.P[3 * a + d] + t * (c.P[3 * b + d] - c.P[3 * a + d]);
        if (cols) C[nv + i] = C[a] == C[b] || t <= 0.5 ? C[a] : C[b];
    }

    for (int e = 0; e < nt; e++) {
        const int *v = mesh->faces + 4 * (size_t)e;
        cut_tet(&c, v);
        for (int i = 0; i < 4; i++) { /* faces lying on the zero level, turned to the positive side */
            int a = v[(i + 1) % 4], b = v[(i + 2) % 4], d = v[(i + 3) % 4];
            if (values[a] != 0 || values[b] != 0 || values[d] != 0) continue;
            double n[3], r[3];
            tri_normal(n, cut_p(&c, a), cut_p(&c, b), cut_p(&c, d));
            sub(r, cut_p(&c, v[i]), cut_p(&c, a));
            if (dot(n, r) * sgn(values[v[i]]) < 0) face3_set(&zf[nz++], a, d, b);
            else face3_set(&zf[nz++], a, b, d);
        }
    }
    qsort(zf, (size_t)nz, sizeof *zf, cmp_face3);
    for (int i = 0; i < nz; i++) /* each such face once */
        if (i == 0 || cmp_face3(&zf[i], &zf[i - 1])) memcpy(c.tris + 3 * (size_t)c.ntris++, zf[i].tri, 3 * sizeof(int));

    res = compact(nv + nk, c.P, C, c.ntets, c.tets, 4);
    isom = compact(nv + nk, c.P, C, c.ntris, c.tris, 3);
done:
    free(c.keys);
    free(c.tets);
    free(c.tris);
    free(c.P);
    free(C);
    free(zf);
    if (!res || !isom) {
        mesh_free(res);
        mesh_free(isom);
        return fail(errmsg, ERR_MEMORY, "out of memory");
    }
    mesh_move(iso, isom);
    *outResult = res;
    return 0;
}

/* the same cut as CutTetrahedralMesh */
int CutTetrahedralMesh2(const rh_mesh *mesh, const double *values, int type, double hmin, double hmax, rh_mesh *iso,
                        rh_mesh **outResult, char *errmsg)
{
    return CutTetrahedralMesh(mesh, values, type, hmin, hmax, iso, outResult, errmsg);
}

/* ------------------------------------------------------------------ boundary, qualities */

int ExtractBoundaryMeshWithStats(const rh_mesh *mesh, int *nbf, int *nif, int *nnfm, rh_mesh **outResult,
                                 char *errmsg)
{
    if (outResult) *outResult = NULL;
    if (!nbf || !nif || !nnfm || !outResult) return fail(errmsg, ERR_INPUT, "ExtractBoundaryMeshWithStats: NULL argument");
    *nbf = *nif = *nnfm = 0;
    int rc = check_tets(mesh, errmsg), nt = mesh ? mesh->face_count : 0, nb = 0;
    if (rc) return rc;
    face3_t *fs = alloc(4 * (size_t)nt * sizeof *fs);
    int *tris = alloc(12 * (size_t)nt * sizeof(int));
    rh_mesh *m = NULL;
    if (fs && tris) {
        const double *P = mesh->vertices;
        for (int e = 0; e < nt; e++)
            for (int i = 0; i < 4; i++) { /* face opposite vertex i, turned away from it */
                const int *v = mesh->faces + 4 * (size_t)e;
                int a = v[(i + 1) % 4], b = v[(i + 2) % 4], d = v[(i + 3) % 4];
                double n[3], r[3];
                tri_normal(n, P + 3 * (size_t)a, P + 3 * (size_t)b, P + 3 * (size_t)d);
                sub(r, P + 3 * (size_t)v[i], P + 3 * (size_t)a);
                if (dot(n, r) > 0) face3_set(&fs[4 * e + i], a, d, b);
                else face3_set(&fs[4 * e + i], a, b, d);
            }
        qsort(fs, 4 * (size_t)nt, sizeof *fs, cmp_face3);
        for (int i = 0, j; i < 4 * nt; i = j) { /* runs of equal faces */
            for (j = i + 1; j < 4 * nt && !cmp_face3(&fs[i], &fs[j]); j++) {}
            if (j - i == 1) memcpy(tris + 3 * (size_t)nb++, fs[i].tri, 3 * sizeof(int));
            else if (j - i == 2) (*nif)++;
            else (*nnfm)++;
        }
        m = compact(mesh->vertex_count, P, has_colors(mesh) ? mesh->colors : NULL, nb, tris, 3);
    }
    free(fs);
    free(tris);
    if (!m) {
        *nif = *nnfm = 0;
        return fail(errmsg, ERR_MEMORY, "out of memory");
    }
    *nbf = nb;
    *outResult = m;
    return 0;
}

/* corner points of face e */
static void face_points(const rh_mesh *m, int e, const double *p[4])
{
    for (int i = 0; i < 4; i++) p[i] = m->vertices + 3 * (size_t)m->faces[4 * (size_t)e + i];
}

int qual(const rh_mesh *mesh, double *res, char *errmsg)
{
    if (!res) return fail(errmsg, ERR_INPUT, "qual: NULL result array");
    int rc = check_tets(mesh, errmsg);
    for (int e = 0; !rc && e < mesh->face_count; e++) {
        const double *p[4];
        double l2 = 0, d[3];
        face_points(mesh, e, p);
        for (int i = 0; i < 4; i++)
            for (int j = i + 1; j < 4; j++) {
                sub(d, p[j], p[i]);
                l2 += dot(d, d);
            }
        double lrms = sqrt(l2 / 6), vol = fabs(tet_det(p[0], p[1], p[2], p[3])) / 6;
        res[e] = lrms > 0 ? 6 * sqrt(2.0) * vol / (lrms * lrms * lrms) : 0;
    }
    return rc;
}

int qualS(const rh_mesh *mesh, double *res, char *errmsg)
{
    if (!res) return fail(errmsg, ERR_INPUT, "qualS: NULL result array");
    int rc = check_mesh(mesh, errmsg);
    for (int e = 0; !rc && e < mesh->face_count; e++)
        if (mesh->faces[4 * (size_t)e + 2] != mesh->faces[4 * (size_t)e + 3])
            rc = fail(errmsg, ERR_INPUT, "face %d is a quad, not a triangle", e);
    for (int e = 0; !rc && e < mesh->face_count; e++) {
        const double *p[4];
        double n[3], d[3], l2 = 0;
        face_points(mesh, e, p);
        for (int i = 0; i < 3; i++) {
            sub(d, p[(i + 1) % 3], p[i]);
            l2 += dot(d, d);
        }
        tri_normal(n, p[0], p[1], p[2]);
        res[e] = l2 > 0 ? 4 * sqrt(3.0) * 0.5 * sqrt(dot(n, n)) / l2 : 0;
    }
    return rc;
}

int DihedralAngles(const rh_mesh *mesh, double *res, char *errmsg)
{
    static const int edges[6][4] = { { 0, 1, 2, 3 }, { 0, 2, 1, 3 }, { 0, 3, 1, 2 },
                                     { 1, 2, 0, 3 }, { 1, 3, 0, 2 }, { 2, 3, 0, 1 } };
    if (!res) return fail(errmsg, ERR_INPUT, "DihedralAngles: NULL result array");
    int rc = check_tets(mesh, errmsg);
    for (int e = 0; !rc && e < mesh->face_count; e++) {
        const double *p[4];
        face_points(mesh, e, p);
        for (int k = 0; k < 6; k++) { /* edge ij; the other two corners projected across it */
            const int *E = edges[k];
            double t[3], u[3], w[3], n[3];
            sub(t, p[E[1]], p[E[0]]);
            sub(u, p[E[2]], p[E[0]]);
            sub(w, p[E[3]], p[E[0]]);
            double tt = dot(t, t), su = tt > 0 ? dot(u, t) / tt : 0, sw = tt > 0 ? dot(w, t) / tt : 0;
            for (int d = 0; d < 3; d++) {
                u[d] -= su * t[d];
                w[d] -= sw * t[d];
            }
            cross(n, u, w);
            res[6 * (size_t)e + k] = atan2(sqrt(dot(n, n)), dot(u, w));
        }
    }
    return rc;
}

int AspectRatios(const rh_mesh *mesh, double *res, char *errmsg)
{
    if (!res) return fail(errmsg, ERR_INPUT, "AspectRatios: NULL result array");
    int rc = check_tets(mesh, errmsg);
    for (int e = 0; !rc && e < mesh->face_count; e++) {
        const double *p[4];
        double a[3], b[3], c[3], bc[3], ca[3], ab[3], num[3], n[3], area = 0;
        face_points(mesh, e, p);
        sub(a, p[1], p[0]);
        sub(b, p[2], p[0]);
        sub(c, p[3], p[0]);
        cross(bc, b, c);
        cross(ca, c, a);
        cross(ab, a, b);
        double det = dot(a, bc);
        for (int d = 0; d < 3; d++) num[d] = dot(a, a) * bc[d] + dot(b, b) * ca[d] + dot(c, c) * ab[d];
        for (int i = 0; i < 4; i++) {
            tri_normal(n, p[(i + 1) % 4], p[(i + 2) % 4], p[(i + 3) % 4]);
            area += 0.5 * sqrt(dot(n, n));
        }
        /* R = |num| / (2|det|), r = 3V / area = |det| / (2 area), so R / 3r = |num| area / (3 det^2) */
        res[e] = det != 0 ? sqrt(dot(num, num)) * area / (3 * det * det) : INFINITY;
    }
    return rc;
}
