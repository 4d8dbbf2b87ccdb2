/* Stand-in for the native InteractiveSolverDLL (not available): the moulding inspectors that
 * src/App/Analysis/MouldingInspector.cs calls (undercuts, low draft angles, wall-thickness classes, knife edges),
 * computed from the voxel grid, the facets and the per-voxel thicknesses handed over. */
#include "interactive_solver.h"
#include <math.h>
#include <stdlib.h>
#include <string.h>

typedef struct { uint32_t *v; int32_t n, cap; } List; /* growable uint32 list */

enum { TooThin, TooThick, FarTooThin, FarTooThick, ExtremeThin, ExtremeThick, ThicknessClasses };

typedef struct {
    int32_t dims[3];
    size_t cells, voxels; /* W*H*D, non-empty cells */
    uint8_t *grid;
    double origin[3], voxelSize;
    int32_t facetCount, vertexCount;
    int32_t *indices;
    double *vertices;
    double undercutPercent[3], lowDraftPercent[3]; /* negative until inspected */
    List undercuts[3], lowDraft[3], classes[ThicknessClasses], knifeEdges;
    float *thicknesses; /* per voxel id, copied by InspectThickness */
} Inspectors;

static void push(List *l, uint32_t value)
{
    if (l->n == l->cap) {
        int32_t cap = l->cap ? 2 * l->cap : 1024;
        uint32_t *v = realloc(l->v, (size_t)cap * sizeof *v);
        if (!v)
            return;
        l->v = v;
        l->cap = cap;
    }
    l->v[l->n++] = value;
}

static void push_cell(List *l, const Inspectors *s, size_t c)
{
    size_t w = (size_t)s->dims[0], h = (size_t)s->dims[1];
    push(l, (uint32_t)(c % w));
    push(l, (uint32_t)(c / w % h));
    push(l, (uint32_t)(c / (w * h)));
}

static void copy_list(const List *l, uint32_t *out)
{
    if (out && l->n)
        memcpy(out, l->v, (size_t)l->n * sizeof *out);
}

static void *copy_of(const void *src, size_t bytes)
{
    void *p = malloc(bytes ? bytes : 1);
    if (p && src && bytes)
        memcpy(p, src, bytes);
    else if (p)
        memset(p, 0, bytes);
    return p;
}

void *InitMouldingInspectors(const int32_t dims[3], const uint8_t *voxels, const double origin[3], double voxelSize,
                             int32_t facetCount, int32_t vertexCount, const int32_t *indices, const double *vertices)
{
    Inspectors *s = calloc(1, sizeof *s);
    if (!s)
        return NULL;
    s->cells = 1;
    for (int a = 0; a < 3; a++) {
        s->dims[a] = dims && dims[a] > 0 ? dims[a] : 0;
        s->cells *= (size_t)s->dims[a];
        s->origin[a] = origin ? origin[a] : 0;
        s->undercutPercent[a] = s->lowDraftPercent[a] = -1;
    }
    s->voxelSize = voxelSize;
    s->grid = copy_of(voxels, s->cells);
    for (size_t c = 0; s->grid && c < s->cells; c++)
        s->voxels += s->grid[c] != 0;
    if (indices && vertices && facetCount > 0 && vertexCount > 0) {
        s->facetCount = facetCount;
        s->vertexCount = vertexCount;
        s->indices = copy_of(indices, 3 * (size_t)facetCount * sizeof *indices);
        s->vertices = copy_of(vertices, 3 * (size_t)vertexCount * sizeof *vertices);
    }
    if (!s->grid || (s->facetCount && (!s->indices || !s->vertices))) {
        ReleaseMouldingInspectors(s);
        return NULL;
    }
    return s;
}

void ReleaseMouldingInspectors(void *handle)
{
    Inspectors *s = handle;
    if (!s)
        return;
    for (int a = 0; a < 3; a++) {
        free(s->undercuts[a].v);
        free(s->lowDraft[a].v);
    }
    for (int k = 0; k < ThicknessClasses; k++)
        free(s->classes[k].v);
    free(s->knifeEdges.v);
    free(s->thicknesses);
    free(s->indices);
    free(s->vertices);
    free(s->grid);
    free(s);
}

/* Undercuts. Along a line parallel to the axis an empty cell with material both before and after it is mould
 * space neither half can be drawn out of (trapped). A surface voxel is an undercut for that axis when one of its
 * empty 6-neighbours is trapped, i.e. that part of its surface is hidden from both mould halves. (Testing the
 * surface voxel itself would flag every side wall, whose voxels lie inside a column of material.)
 * Percent = undercut surface voxels / surface voxels * 100. */
void InspectUndercuts(void *handle)
{
    Inspectors *s = handle;
    if (!s || !s->cells)
        return;
    const int32_t *d = s->dims;
    const size_t stride[3] = { 1, (size_t)d[0], (size_t)d[0] * (size_t)d[1] };
    uint8_t *seen = calloc(s->cells, 1); /* bit a: material before along axis a, bit a+3: material after */
    if (!seen)
        return;
    for (int dir = 0; dir < 2; dir++) /* forward pass fills "before", backward pass "after" */
        for (size_t i = 0; i < s->cells; i++) {
            size_t c = dir ? s->cells - 1 - i : i;
            size_t p[3] = { c % stride[1], c / stride[1] % (size_t)d[1], c / stride[2] };
            for (int a = 0; a < 3; a++) {
                int bit = dir ? a + 3 : a;
                if (dir ? p[a] + 1 >= (size_t)d[a] : p[a] == 0)
                    continue;
                size_t b = dir ? c + stride[a] : c - stride[a];
                if (s->grid[b] || (seen[b] >> bit & 1))
                    seen[c] |= (uint8_t)(1u << bit);
            }
        }
    size_t surface = 0;
    for (int a = 0; a < 3; a++)
        s->undercuts[a].n = 0;
    for (size_t c = 0; c < s->cells; c++) {
        if (s->grid[c] != 2)
            continue;
        surface++;
        size_t p[3] = { c % stride[1], c / stride[1] % (size_t)d[1], c / stride[2] };
        for (int a = 0; a < 3; a++) {
            int trapped = 0;
            for (int n = 0; n < 6 && !trapped; n++) {
                int na = n / 2, up = n % 2;
                if (up ? p[na] + 1 >= (size_t)d[na] : p[na] == 0)
                    continue;
                size_t b = up ? c + stride[na] : c - stride[na];
                trapped = !s->grid[b] && (seen[b] >> a & 1) && (seen[b] >> (a + 3) & 1);
            }
            if (trapped)
                push_cell(&s->undercuts[a], s, c);
        }
    }
    free(seen);
    for (int a = 0; a < 3; a++)
        s->undercutPercent[a] = surface ? 100.0 * (s->undercuts[a].n / 3) / (double)surface : 0;
}

void GetUndercutPrecentage(void *handle, double percentages[3])
{
    Inspectors *s = handle;
    for (int a = 0; percentages && a < 3; a++)
        percentages[a] = s ? s->undercutPercent[a] : -1;
}

int32_t GetUndercutsCount(void *handle, int32_t axis)
{
    Inspectors *s = handle;
    return s && axis >= 0 && axis < 3 ? s->undercuts[axis].n / 3 : 0;
}

void GetUndercuts(void *handle, int32_t axis, uint32_t *coords)
{
    Inspectors *s = handle;
    if (s && axis >= 0 && axis < 3)
        copy_list(&s->undercuts[axis], coords);
}

/* Low draft: a facet whose unit normal n has |n . axis| < sin(minimum draft angle) stands almost parallel to the
 * pull direction. Percent = area of those facets / total facet area * 100; ids are facet indices. */
void InspectDraftAngle(void *handle, double minDraftAngleDegree)
{
    Inspectors *s = handle;
    if (!s)
        return;
    const double limit = sin(minDraftAngleDegree * 3.14159265358979323846 / 180.0);
    double total = 0, low[3] = { 0, 0, 0 };
    for (int a = 0; a < 3; a++)
        s->lowDraft[a].n = 0;
    for (int32_t f = 0; f < s->facetCount; f++) {
        const double *v[3];
        int ok = 1;
        for (int i = 0; i < 3; i++) {
            int32_t k = s->indices[3 * f + i];
            ok &= k >= 0 && k < s->vertexCount;
            v[i] = s->vertices + 3 * (size_t)(ok ? k : 0);
        }
        if (!ok)
            continue;
        double e1[3], e2[3], n[3];
        for (int i = 0; i < 3; i++) {
            e1[i] = v[1][i] - v[0][i];
            e2[i] = v[2][i] - v[0][i];
        }
        n[0] = e1[1] * e2[2] - e1[2] * e2[1];
        n[1] = e1[2] * e2[0] - e1[0] * e2[2];
        n[2] = e1[0] * e2[1] - e1[1] * e2[0];
        double len = sqrt(n[0] * n[0] + n[1] * n[1] + n[2] * n[2]);
        if (len <= 0)
            continue;
        total += len / 2;
        for (int a = 0; a < 3; a++)
            if (fabs(n[a]) / len < limit) {
                push(&s->lowDraft[a], (uint32_t)f);
                low[a] += len / 2;
            }
    }
    for (int a = 0; a < 3; a++)
        s->lowDraftPercent[a] = total > 0 ? 100.0 * low[a] / total : 0;
}

double GetLowDraftAnglePrecentage(void *handle, int32_t axis)
{
    Inspectors *s = handle;
    return s && axis >= 0 && axis < 3 ? s->lowDraftPercent[axis] : -1;
}

int32_t GetLowDraftAngleCount(void *handle, int32_t axis)
{
    Inspectors *s = handle;
    return s && axis >= 0 && axis < 3 ? s->lowDraft[axis].n : 0;
}

void GetLowDraftAngleTriIds(void *handle, int32_t axis, uint32_t *triIds)
{
    Inspectors *s = handle;
    if (s && axis >= 0 && axis < 3)
        copy_list(&s->lowDraft[axis], triIds);
}

/* Thickness classes, in the order of the C# declaration (metres): too thin below minThick, too thick above maxThick,
 * far too thin below minFarThick, far too thick above maxFarThick, extreme below minExtremeThick and above
 * maxExtremeThick. Each class is its own threshold test, so a far-too-thin voxel is also too thin.
 * thicknesses[k] belongs to voxel id k; it is copied for InspectKnifeEdges. */
void InspectThickness(void *handle, const float *thicknesses, float tooThin, float tooThick, float farTooThin,
                      float farTooThick, float extremeThin, float extremeThick)
{
    Inspectors *s = handle;
    if (!s || !thicknesses)
        return;
    free(s->thicknesses);
    s->thicknesses = copy_of(thicknesses, s->voxels * sizeof(float));
    for (int k = 0; k < ThicknessClasses; k++)
        s->classes[k].n = 0;
    if (!s->thicknesses)
        return;
    for (size_t c = 0, id = 0; c < s->cells; c++) {
        if (!s->grid[c])
            continue;
        float t = s->thicknesses[id++];
        const int in[ThicknessClasses] = { t < tooThin, t > tooThick, t < farTooThin, t > farTooThick,
                                           t < extremeThin, t > extremeThick };
        for (int k = 0; k < ThicknessClasses; k++)
            if (in[k])
                push_cell(&s->classes[k], s, c);
    }
}

static int32_t class_count(void *handle, int k)
{
    Inspectors *s = handle;
    return s ? s->classes[k].n / 3 : 0;
}

static void class_coords(void *handle, int k, uint32_t *coords)
{
    Inspectors *s = handle;
    if (s)
        copy_list(&s->classes[k], coords);
}

int32_t GetTooThinVoxelsCount(void *handle) { return class_count(handle, TooThin); }
int32_t GetTooThickVoxelsCount(void *handle) { return class_count(handle, TooThick); }
int32_t GetFarTooThinVoxelsCount(void *handle) { return class_count(handle, FarTooThin); }
int32_t GetFarTooThickVoxelsCount(void *handle) { return class_count(handle, FarTooThick); }
int32_t GetExtermeThinVoxelsCount(void *handle) { return class_count(handle, ExtremeThin); }
int32_t GetExtremeThickVoxelsCount(void *handle) { return class_count(handle, ExtremeThick); }
void GetTooThinVoxels(void *handle, uint32_t *coords) { class_coords(handle, TooThin, coords); }
void GetTooThickVoxels(void *handle, uint32_t *coords) { class_coords(handle, TooThick, coords); }
void GetFarTooThinVoxels(void *handle, uint32_t *coords) { class_coords(handle, FarTooThin, coords); }
void GetFarTooThickVoxels(void *handle, uint32_t *coords) { class_coords(handle, FarTooThick, coords); }
void GetExtermeThinVoxels(void *handle, uint32_t *coords) { class_coords(handle, ExtremeThin, coords); }
void GetExtremeThickVoxels(void *handle, uint32_t *coords) { class_coords(handle, ExtremeThick, coords); }

/* Knife edges: surface voxels whose wall is thinner than the tolerance (metres). Uses the thicknesses copied by
 * InspectThickness (MouldAnalyzer calls that first); without them nothing is found. */
void InspectKnifeEdges(void *handle, double tolerance)
{
    Inspectors *s = handle;
    if (!s)
        return;
    s->knifeEdges.n = 0;
    for (size_t c = 0, id = 0; s->thicknesses && c < s->cells; c++) {
        if (!s->grid[c])
            continue;
        if (s->grid[c] == 2 && s->thicknesses[id] < tolerance)
            push_cell(&s->knifeEdges, s, c);
        id++;
    }
}

int32_t GetKnifeEdgesCount(void *handle)
{
    Inspectors *s = handle;
    return s ? s->knifeEdges.n / 3 : 0;
}

void GetKnifeEdges(void *handle, uint32_t *coords)
{
    Inspectors *s = handle;
    if (s)
        copy_list(&s->knifeEdges, coords);
}
