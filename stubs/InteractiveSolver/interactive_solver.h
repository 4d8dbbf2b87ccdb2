/* Stand-in for the native InteractiveSolverDLL (not available): the entry points the plug-in declares
 * (src/App/Analysis/MouldingInspector.cs, src/App/Analysis/StripBuilder.cs) and the
 * struct passed to BuildStrip. Exported names are the callers' (misspellings included). Units: metres, degrees
 * Celsius, SI otherwise. Arrays handed in are pinned only during a call: whatever is kept is copied.
 * Voxel grid: one state byte per cell, index x + W*(y + H*z); 0 empty, 1 internal, 2 surface. Voxel id k is the
 * k-th non-empty cell in that order (the rule written down on Geometry's MeshFactory). */
#ifndef INTERACTIVE_SOLVER_H
#define INTERACTIVE_SOLVER_H

#include <stddef.h>
#include <stdint.h>

#define NO_VOXEL 0xFFFFFFFFu /* unfilled voxel / no weld line */

/* Material passed by ref to BuildStrip. Sequential layout, same field order as the C# struct MaterialData
 * (src/MaterialData_Fields.cs); both sides must match:
 *   char* TradeName; double MouldTemp, MouldTempRange[2] {min,max}, MeltTemp, MeltTempRange[2] {min,max},
 *   MeltTempAbsoluteMax, NoFlowTemp, EjectionTemp (deg C), MaxShear (1/s), MaxStress (Pa), MeltDensity (kg/m3),
 *   ThermalConductivity[2] {temp, W/(m K)}, SpecificHeat[2] {temp, J/(kg K)}, ViscosityCrossWLF[7];
 *   int32 ResinId (1..7), int32 ProcessingEnergy (1..5).
 * On the C# side: TradeName [MarshalAs(UnmanagedType.LPStr)], the arrays [MarshalAs(UnmanagedType.ByValArray,
 * SizeConst = 2 or 7)] (inline). On x64: TradeName at 0, the 23 doubles from 8, ResinId at 192, ProcessingEnergy at
 * 196, size 200. Read only here; TradeName, ResinId, ProcessingEnergy, MaxStress and the viscosity are not used. */
typedef struct MaterialData {
    const char *TradeName;
    double MouldTemp;
    double MouldTempRange[2];
    double MeltTemp;
    double MeltTempRange[2];
    double MeltTempAbsoluteMax;
    double NoFlowTemp;
    double EjectionTemp;
    double MaxShear;
    double MaxStress;
    double MeltDensity;
    double ThermalConductivity[2];
    double SpecificHeat[2];
    double ViscosityCrossWLF[7];
    int32_t ResinId;
    int32_t ProcessingEnergy;
} MaterialData;

_Static_assert(offsetof(MaterialData, ResinId) == sizeof(char *) + 23 * sizeof(double), "MaterialData layout");

/* Moulding inspectors (inspectors.c). axis: 0 = X, 1 = Y, 2 = Z. Voxel lists are x,y,z triples. */
void *InitMouldingInspectors(const int32_t dims[3], const uint8_t *voxels, const double origin[3], double voxelSize,
                             int32_t facetCount, int32_t vertexCount, const int32_t *indices, const double *vertices);
void ReleaseMouldingInspectors(void *handle);
void InspectUndercuts(void *handle);
void GetUndercutPrecentage(void *handle, double percentages[3]);
int32_t GetUndercutsCount(void *handle, int32_t axis);
void GetUndercuts(void *handle, int32_t axis, uint32_t *coords);
void InspectDraftAngle(void *handle, double minDraftAngleDegree);
double GetLowDraftAnglePrecentage(void *handle, int32_t axis);
int32_t GetLowDraftAngleCount(void *handle, int32_t axis);
void GetLowDraftAngleTriIds(void *handle, int32_t axis, uint32_t *triIds);
void InspectKnifeEdges(void *handle, double tolerance);
int32_t GetKnifeEdgesCount(void *handle);
void GetKnifeEdges(void *handle, uint32_t *coords);
void InspectThickness(void *handle, const float *thicknesses, float tooThin, float tooThick, float farTooThin,
                      float farTooThick, float extremeThin, float extremeThick);
int32_t GetTooThinVoxelsCount(void *handle);
int32_t GetTooThickVoxelsCount(void *handle);
int32_t GetFarTooThinVoxelsCount(void *handle);
int32_t GetFarTooThickVoxelsCount(void *handle);
int32_t GetExtermeThinVoxelsCount(void *handle);
int32_t GetExtremeThickVoxelsCount(void *handle);
void GetTooThinVoxels(void *handle, uint32_t *coords);
void GetTooThickVoxels(void *handle, uint32_t *coords);
void GetFarTooThinVoxels(void *handle, uint32_t *coords);
void GetFarTooThickVoxels(void *handle, uint32_t *coords);
void GetExtermeThinVoxels(void *handle, uint32_t *coords);
void GetExtremeThickVoxels(void *handle, uint32_t *coords);

/* Flow strip and weld lines (flowstrip.c). */
void *BuildStrip(const uint8_t *voxelState, double scale, double offset, int32_t meshWidth, int32_t meshHeight,
                 int32_t meshDepth, const float *thicknesses, int32_t noVoxels, const MaterialData *parameters,
                 double solidificationTemperature, int32_t axis, int32_t *nSegments, const uint32_t *coords,
                 int32_t noCoords);
void GetStrip(void *strip, double *position, double *speed, double *thickness, double *length, double *area,
              uint32_t *ids, float *time);
void GetDebugVoxelResults(void *strip, float *results);
void ReleseStrip(void *strip);
void *CreateWeldLines(const uint8_t *voxelState, int32_t meshWidth, int32_t meshHeight, int32_t meshDepth,
                      int32_t noVoxels, const uint32_t *coveredIds, const float *coveredTimes, uint32_t *nearWlIds,
                      uint32_t *count);
void GetVoxelsOnWeldLines(void *weldLines, uint32_t *ids, float *weights);
void ReleseWeldLines(void *weldLines);

#endif
