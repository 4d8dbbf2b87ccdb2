/* Stand-in for the native InteractiveSolverDLL (not available): the fill strip and weld lines that
 * src/App/Analysis/StripBuilder.cs calls (BuildStrip, GetStrip, GetDebugVoxelResults,
 * CreateWeldLines, GetVoxelsOnWeldLines and the two releases), computed from the voxel grid, the per-voxel
 * thicknesses, the material and the gate voxels. */
#include "interactive_solver.h"
#include <math.h>
#include <stdlib.h>
#include <string.h>

#define PI 3.14159265358979323846

typedef struct {
    int32_t segments, voxels;
    double *position, *speed, *thickness, *length, *area; /* per segment */
    uint32_t *ids;                                        /* per voxel: segment, NO_VOXEL when unfilled */
    float *flowLength;                                    /* per voxel: equivalent flow length (m), -1 unfilled */
} Strip;

typedef struct {
    uint32_t count;
    uint32_t *ids;
    float *weights;
} WeldLines;

/* Voxel ids of the cells (-1 for empty cells and cells beyond noVoxels) and the cell of each voxel id. */
typedef struct {
    int32_t dims[3];
    size_t cells;
    int32_t *idOf;
    size_t *cellOf;
} VoxelMap;

static int map_voxels(VoxelMap *m, const uint8_t *state, int32_t w, int32_t h, int32_t d, int32_t noVoxels)
{
    m->dims[0] = w > 0 ? w : 0;
    m->dims[1] = h > 0 ? h : 0;
    m->dims[2] = d > 0 ? d : 0;
    m->cells = state ? (size_t)m->dims[0] * (size_t)m->dims[1] * (size_t)m->dims[2] : 0;
    m->idOf = malloc((m->cells ? m->cells : 1) * sizeof *m->idOf);
    m->cellOf = calloc(noVoxels > 0 ? (size_t)noVoxels : 1, sizeof *m->cellOf);
    if (!m->idOf || !m->cellOf)
        return 0;
    int32_t id = 0;
    for (size_t c = 0; c < m->cells; c++) {
        m->idOf[c] = state[c] && id < noVoxels ? id : -1;
        if (m->idOf[c] >= 0)
            m->cellOf[id++] = c;
    }
    return 1;
}

static void free_map(VoxelMap *m)
{
    free(m->idOf);
    free(m->cellOf);
}

/* Voxel id of the neighbour of cell c one step along axis (dir -1 or +1), or -1. */
static int32_t neighbour(const VoxelMap *m, size_t c, int axis, int dir)
{
    size_t w = (size_t)m->dims[0], h = (size_t)m->dims[1];
    size_t p[3] = { c % w, c / w % h, c / (w * h) }, stride[3] = { 1, w, w * h };
    if (dir < 0 ? p[axis] == 0 : p[axis] + 1 >= (size_t)m->dims[axis])
        return -1;
    return m->idOf[dir < 0 ? c - stride[axis] : c + stride[axis]];
}

/* Indexed binary min-heap of voxel ids keyed by key[]; pos[v]: -1 never queued, -2 settled, else heap slot. */
typedef struct {
    uint32_t *heap;
    int32_t *pos;
    double *key;
    int32_t n;
} Heap;

static void heap_set(Heap *q, int32_t i, uint32_t v)
{
    q->heap[i] = v;
    q->pos[v] = i;
}

static void heap_update(Heap *q, uint32_t v)
{
    if (q->pos[v] < 0)
        heap_set(q, q->n++, v);
    int32_t i = q->pos[v];
    for (; i > 0 && q->key[q->heap[(i - 1) / 2]] > q->key[v]; i = (i - 1) / 2)
        heap_set(q, i, q->heap[(i - 1) / 2]);
    heap_set(q, i, v);
}

static uint32_t heap_pop(Heap *q)
{
    uint32_t top = q->heap[0], v = q->heap[--q->n];
    q->pos[top] = -2;
    if (q->n == 0)
        return top;
    int32_t i = 0;
    for (;;) {
        int32_t c = 2 * i + 1;
        if (c >= q->n)
            break;
        if (c + 1 < q->n && q->key[q->heap[c + 1]] < q->key[q->heap[c]])
            c++;
        if (q->key[q->heap[c]] >= q->key[v])
            break;
        heap_set(q, i, q->heap[c]);
        i = c;
    }
    heap_set(q, i, v);
    return top;
}

/* Melt-front speed in a wall of thickness h: for flow in a slit the wall shear rate is 6*v/h, so
 * v = shear * h / 6 with a processing shear rate of MaxShear / 50 (MaxShear taken as 20000 1/s when the material
 * gives none), kept within 0.05..0.5 m/s, the usual range of melt-front speeds. */
static double front_speed(const MaterialData *m, double h)
{
    double shear = m && m->MaxShear > 0 ? m->MaxShear / 50 : 20000.0 / 50;
    return fmin(0.5, fmax(0.05, shear * h / 6));
}

/* Time for a wall of thickness h to freeze (centre line reaching the no-flow temperature, first term of the slab
 * conduction series): t = h^2 / (pi^2 alpha) * ln((4/pi) (Tmelt - Tmould) / (TnoFlow - Tmould)), with the thermal
 * diffusivity alpha = k / (rho cp) (1e-7 m^2/s when the material gives none). Temperatures that give no positive
 * logarithm mean no freezing limit. */
static double freeze_time(const MaterialData *m, double h)
{
    if (!m)
        return INFINITY;
    double k = m->ThermalConductivity[1], rho = m->MeltDensity, cp = m->SpecificHeat[1];
    double alpha = k > 0 && rho > 0 && cp > 0 ? k / (rho * cp) : 1e-7;
    double ratio = 4 / PI * (m->MeltTemp - m->MouldTemp) / (m->NoFlowTemp - m->MouldTemp);
    if (!(m->NoFlowTemp > m->MouldTemp) || !(ratio > 1))
        return INFINITY;
    return h * h / (PI * PI * alpha) * log(ratio);
}

static void release_strip(Strip *s)
{
    if (!s)
        return;
    free(s->position);
    free(s->speed);
    free(s->thickness);
    free(s->length);
    free(s->area);
    free(s->ids);
    free(s->flowLength);
    free(s);
}

/* Multi-source Dijkstra from the gates: dist = equivalent flow length, INFINITY where the melt does not get. */
static void flow(const VoxelMap *m, size_t n, const double *h, double nominal, double step,
                 const MaterialData *material, const uint32_t *coords, int32_t noCoords, Heap *q, double *arrival,
                 double *deadline)
{
    double *dist = q->key;
    for (size_t k = 0; k < n; k++) {
        dist[k] = INFINITY;
        q->pos[k] = -1;
    }
    for (int32_t g = 0; coords && g + 2 < noCoords; g += 3) {
        if (coords[g] >= (uint32_t)m->dims[0] || coords[g + 1] >= (uint32_t)m->dims[1] ||
            coords[g + 2] >= (uint32_t)m->dims[2])
            continue;
        int32_t v = m->idOf[coords[g] + (size_t)m->dims[0] * (coords[g + 1] + (size_t)m->dims[1] * coords[g + 2])];
        if (v < 0 || dist[v] == 0)
            continue;
        dist[v] = arrival[v] = 0;
        deadline[v] = freeze_time(material, h[v]);
        heap_update(q, (uint32_t)v);
    }
    while (q->n > 0) {
        uint32_t a = heap_pop(q);
        for (int dir = 0; dir < 6; dir++) {
            int32_t b = neighbour(m, m->cellOf[a], dir / 2, dir % 2 ? 1 : -1);
            if (b < 0 || q->pos[b] == -2)
                continue;
            double wall = (h[a] + h[b]) / 2;
            double t = arrival[a] + step / front_speed(material, wall);
            double d = dist[a] + step * nominal / wall;
            if (t > deadline[a] || d >= dist[b]) /* the path froze before the melt got here, or a shorter one */
                continue;
            dist[b] = d;
            arrival[b] = t;
            deadline[b] = fmin(deadline[a], t + freeze_time(material, h[b]));
            heap_update(q, (uint32_t)b);
        }
    }
}

/* Cuts the flow into segments and fills the strip; 0 when out of memory. */
static int make_segments(Strip *s, size_t n, const double *dist, const double *h, double nominal, double step,
                         double totalLength, const MaterialData *material)
{
    double maxLength = 0;
    for (size_t k = 0; k < n; k++)
        if (isfinite(dist[k]))
            maxLength = fmax(maxLength, dist[k]);
    double segLength = fmax(totalLength / 64, step);
    if (!isfinite(segLength) || maxLength / segLength > 65535) /* keeps the count sane for a far too small guess */
        segLength = fmax(maxLength / 65535, step);
    int32_t segments = (int32_t)(maxLength / segLength) + 1;
    s->segments = segments;
    s->position = calloc((size_t)segments, sizeof(double));
    s->speed = calloc((size_t)segments, sizeof(double));
    s->thickness = calloc((size_t)segments, sizeof(double));
    s->length = calloc((size_t)segments, sizeof(double));
    s->area = calloc((size_t)segments, sizeof(double));
    if (!s->position || !s->speed || !s->thickness || !s->length || !s->area)
        return 0;
    for (size_t k = 0; k < n; k++) {
        if (!isfinite(dist[k])) {
            s->ids[k] = NO_VOXEL;
            s->flowLength[k] = -1;
            continue;
        }
        int32_t seg = (int32_t)(dist[k] / segLength);
        seg = seg < segments ? seg : segments - 1;
        s->ids[k] = (uint32_t)seg;
        s->flowLength[k] = (float)dist[k];
        s->thickness[seg] += h[k];
        s->area[seg] += 1; /* voxel count for now */
    }
    for (int32_t i = 0; i < segments; i++) {
        s->position[i] = i * segLength;
        s->length[i] = i + 1 < segments ? segLength : maxLength - i * segLength;
        s->thickness[i] = s->area[i] > 0 ? s->thickness[i] / s->area[i] : i > 0 ? s->thickness[i - 1] : nominal;
        s->speed[i] = front_speed(material, s->thickness[i]);
        s->area[i] = s->area[i] * step * step * step / segLength;
    }
    return 1;
}

/* Fill strip. Arguments as StripBuilder passes them: scale = AverageVoxelLayers, offset = VoxelSize (m), thicknesses
 * per voxel id (m), solidificationTemperature = the expected total flow length (m; MouldAnalyzer's totalLength, 1 at
 * first), coords = gate voxels as x,y,z triples, noCoords = their array length. The pull axis plays no part here.
 * Multi-source Dijkstra from the gates through 6-connected material on the equivalent flow length: a step of one
 * voxel counts VoxelSize * nominal / local thickness (nominal = AverageVoxelLayers * VoxelSize), so thin walls count
 * longer. Along the same path the melt's arrival time (step / front_speed) and the path's deadline (the earliest
 * arrival + freeze_time of the walls passed) are carried; a voxel the melt would reach after that deadline, or that
 * no gate connects to, stays unfilled. Segments are equal slices of the equivalent flow length, totalLength / 64
 * long (at least one voxel); always at least one. Per segment: position = start (m), length (m; the last one ends
 * at the longest flow length, so the lengths add up to it), thickness = mean wall of its voxels, speed =
 * front_speed(thickness), area = flow-front area = volume of its voxels / segment length. */
void *BuildStrip(const uint8_t *voxelState, double scale, double offset, int32_t meshWidth, int32_t meshHeight,
                 int32_t meshDepth, const float *thicknesses, int32_t noVoxels, const MaterialData *parameters,
                 double solidificationTemperature, int32_t axis, int32_t *nSegments, const uint32_t *coords,
                 int32_t noCoords)
{
    (void)axis;
    const size_t n = noVoxels > 0 ? (size_t)noVoxels : 0;
    Strip *s = calloc(1, sizeof *s);
    VoxelMap m = { 0 };
    double *h = malloc((n + 1) * sizeof *h), *dist = malloc((n + 1) * sizeof *dist);
    double *arrival = malloc((n + 1) * sizeof *arrival), *deadline = malloc((n + 1) * sizeof *deadline);
    Heap q = { malloc((n + 1) * sizeof *q.heap), malloc((n + 1) * sizeof *q.pos), dist, 0 };
    int ok = s && h && dist && arrival && deadline && q.heap && q.pos &&
             map_voxels(&m, voxelState, meshWidth, meshHeight, meshDepth, noVoxels) &&
             (s->ids = malloc((n + 1) * sizeof *s->ids)) && (s->flowLength = malloc((n + 1) * sizeof(float)));
    if (ok) {
        s->voxels = (int32_t)n;
        double nominal = scale * offset;
        if (!(nominal > 0)) { /* mean wall as fallback */
            double sum = 0;
            size_t count = 0;
            for (size_t k = 0; thicknesses && k < n; k++)
                if (thicknesses[k] > 0)
                    sum += thicknesses[k], count++;
            nominal = count ? sum / (double)count : offset > 0 ? offset : 1e-3;
        }
        const double step = offset > 0 ? offset : nominal;
        for (size_t k = 0; k < n; k++)
            h[k] = thicknesses && thicknesses[k] > 0 ? thicknesses[k] : nominal;
        flow(&m, n, h, nominal, step, parameters, coords, noCoords, &q, arrival, deadline);
        ok = make_segments(s, n, dist, h, nominal, step, solidificationTemperature, parameters);
    }
    free_map(&m);
    free(h);
    free(dist);
    free(arrival);
    free(deadline);
    free(q.heap);
    free(q.pos);
    if (!ok) {
        release_strip(s);
        s = NULL;
    }
    if (nSegments)
        *nSegments = s ? s->segments : 0;
    return s;
}

void GetStrip(void *strip, double *position, double *speed, double *thickness, double *length, double *area,
              uint32_t *ids, float *time)
{
    Strip *s = strip;
    if (!s)
        return;
    size_t seg = (size_t)s->segments * sizeof(double);
    if (position)
        memcpy(position, s->position, seg);
    if (speed)
        memcpy(speed, s->speed, seg);
    if (thickness)
        memcpy(thickness, s->thickness, seg);
    if (length)
        memcpy(length, s->length, seg);
    if (area)
        memcpy(area, s->area, seg);
    if (ids)
        memcpy(ids, s->ids, (size_t)s->voxels * sizeof *ids);
    if (time)
        memcpy(time, s->flowLength, (size_t)s->voxels * sizeof *time);
}

/* The equivalent flow length per voxel (m), -1 for unfilled voxels. */
void GetDebugVoxelResults(void *strip, float *results)
{
    Strip *s = strip;
    if (s && results)
        memcpy(results, s->flowLength, (size_t)s->voxels * sizeof *results);
}

void ReleseStrip(void *strip)
{
    release_strip(strip);
}

/* Weld lines from the fill: coveredIds = segment per voxel (NO_VOXEL unfilled), coveredTimes = fill time (s, -1
 * unfilled). A filled voxel is on a weld line when, along some axis, both opposite neighbours are filled and were
 * filled no later than it (one strictly earlier): flow fronts coming from opposite directions (or from different
 * gates) meet there. Weight = 0.5 + 0.5 * fill time / longest fill time: fronts that meet late are colder and the
 * weld weaker. nearest[k] = id of the weld-line voxel nearest to voxel k through the material (breadth-first),
 * NO_VOXEL when there is none. */
static void find_weld_lines(WeldLines *w, const VoxelMap *m, size_t n, const uint32_t *coveredIds,
                            const float *coveredTimes, uint32_t *nearest, uint32_t *queue)
{
#define FILLED(v) (coveredIds && coveredTimes && coveredIds[v] != NO_VOXEL && coveredTimes[v] >= 0)
    float longest = 0;
    for (size_t k = 0; k < n; k++)
        if (FILLED(k))
            longest = fmaxf(longest, coveredTimes[k]);
    size_t head = 0, tail = 0;
    for (size_t k = 0; k < n; k++) {
        nearest[k] = NO_VOXEL;
        if (!FILLED(k))
            continue;
        float t = coveredTimes[k];
        for (int a = 0; a < 3; a++) {
            int32_t lo = neighbour(m, m->cellOf[k], a, -1), hi = neighbour(m, m->cellOf[k], a, 1);
            if (lo < 0 || hi < 0 || !FILLED(lo) || !FILLED(hi))
                continue;
            float tl = coveredTimes[lo], th = coveredTimes[hi];
            if (tl <= t && th <= t && (tl < t || th < t)) {
                w->ids[w->count] = (uint32_t)k;
                w->weights[w->count++] = longest > 0 ? 0.5f + 0.5f * t / longest : 1.0f;
                nearest[k] = (uint32_t)k;
                queue[tail++] = (uint32_t)k;
                break;
            }
        }
    }
#undef FILLED
    while (head < tail) { /* multi-source breadth-first search from the weld-line voxels */
        uint32_t a = queue[head++];
        for (int dir = 0; dir < 6; dir++) {
            int32_t b = neighbour(m, m->cellOf[a], dir / 2, dir % 2 ? 1 : -1);
            if (b >= 0 && nearest[b] == NO_VOXEL) {
                nearest[b] = nearest[a];
                queue[tail++] = (uint32_t)b;
            }
        }
    }
}

/* Inputs as StripBuilder passes them (GridIds, GridFillTime); nearWlIds gets noVoxels entries, *count the number
 * of weld-line voxels. Returns a handle even when there is none (NULL only when out of memory). */
void *CreateWeldLines(const uint8_t *voxelState, int32_t meshWidth, int32_t meshHeight, int32_t meshDepth,
                      int32_t noVoxels, const uint32_t *coveredIds, const float *coveredTimes, uint32_t *nearWlIds,
                      uint32_t *count)
{
    const size_t n = noVoxels > 0 ? (size_t)noVoxels : 0;
    WeldLines *w = calloc(1, sizeof *w);
    VoxelMap m = { 0 };
    uint32_t *nearest = malloc((n + 1) * sizeof *nearest), *queue = malloc((n + 1) * sizeof *queue);
    int ok = w && nearest && queue && map_voxels(&m, voxelState, meshWidth, meshHeight, meshDepth, noVoxels) &&
             (w->ids = malloc((n + 1) * sizeof *w->ids)) && (w->weights = malloc((n + 1) * sizeof(float)));
    if (ok) {
        find_weld_lines(w, &m, n, coveredIds, coveredTimes, nearest, queue);
        if (nearWlIds)
            memcpy(nearWlIds, nearest, n * sizeof *nearWlIds);
    } else {
        ReleseWeldLines(w);
        w = NULL;
    }
    if (count)
        *count = w ? w->count : 0;
    free_map(&m);
    free(nearest);
    free(queue);
    return w;
}

void GetVoxelsOnWeldLines(void *weldLines, uint32_t *ids, float *weights)
{
    WeldLines *w = weldLines;
    if (w && ids)
        memcpy(ids, w->ids, w->count * sizeof *ids);
    if (w && weights)
        memcpy(weights, w->weights, w->count * sizeof *weights);
}

void ReleseWeldLines(void *weldLines)
{
    WeldLines *w = weldLines;
    if (!w)
        return;
    free(w->ids);
    free(w->weights);
    free(w);
}
