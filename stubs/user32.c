/*
 * Stand-in for user32.dll (built as libuser32.so, which Mono loads for "user32"): the cursor
 * and the monitors that MainForm asks for, from the machine state file (see winhost.h):
 *   cursor <x> <y>
 *   monitor <left> <top> <right> <bottom> <work left> <work top> <work right> <work bottom>
 * The first monitor is the primary one; with no monitor line there is no monitor at all.
 */
#include "winhost.h"

#define MONITOR_DEFAULTTOPRIMARY 1
#define MONITOR_DEFAULTTONEAREST 2
#define MONITORINFOF_PRIMARY 1

typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { DWORD cbSize; RECT rcMonitor; RECT rcWork; DWORD dwFlags; } MONITORINFO;

/* The index-th monitor line (from 0); 0 when there is none. */
static int read_monitor(int index, RECT *bounds, RECT *work)
{
    state_t s;
    char *rest;
    int i = 0, found = 0;
    state_open(&s);
    while (!found && (rest = state_next(&s, "monitor")) != NULL)
        found = i++ == index && sscanf(rest, "%d %d %d %d %d %d %d %d", &bounds->left, &bounds->top, &bounds->right,
                                       &bounds->bottom, &work->left, &work->top, &work->right, &work->bottom) == 8;
    state_close(&s);
    return found;
}

BOOL GetCursorPos(POINT *point)
{
    state_t s;
    char *rest;
    int ok;
    state_open(&s);
    rest = state_next(&s, "cursor");
    ok = rest && sscanf(rest, "%d %d", &point->x, &point->y) == 2;
    state_close(&s);
    if (!ok) SET_LAST_ERROR(ERROR_ACCESS_DENIED);
    return ok;
}

/* Monitor handles are the monitor's line number, from 1. */
void *MonitorFromPoint(POINT point, DWORD flags)
{
    RECT bounds, work;
    long best = -1, bestDistance = 0;
    for (int i = 0; read_monitor(i, &bounds, &work); i++) {
        long dx = point.x < bounds.left ? bounds.left - point.x : point.x >= bounds.right ? point.x - bounds.right + 1 : 0;
        long dy = point.y < bounds.top ? bounds.top - point.y : point.y >= bounds.bottom ? point.y - bounds.bottom + 1 : 0;
        long distance = dx * dx + dy * dy;
        if (best < 0 || distance < bestDistance) { best = i; bestDistance = distance; }
    }
    if (best < 0) return NULL;
    if (bestDistance == 0 || flags == MONITOR_DEFAULTTONEAREST) return (void *)(intptr_t)(best + 1);
    return flags == MONITOR_DEFAULTTOPRIMARY ? (void *)(intptr_t)1 : NULL;
}

BOOL GetMonitorInfoW(void *monitor, MONITORINFO *info)
{
    int index = (int)(intptr_t)monitor - 1;
    if (index < 0 || info->cbSize < sizeof(MONITORINFO) || !read_monitor(index, &info->rcMonitor, &info->rcWork)) {
        SET_LAST_ERROR(ERROR_INVALID_PARAMETER);
        return 0;
    }
    info->dwFlags = index == 0 ? MONITORINFOF_PRIMARY : 0;
    return 1;
}
