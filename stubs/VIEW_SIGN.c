/*
 * Stand-in for the signature pad and its driver VIEW_SIGN.dll (an ELF library under the
 * driver's file name). It plays the pen file named by the setting VIEW_SIGN_PEN:
 * first line "axisXmax axisYmax maxPressure" (an axis of -1 makes its query answer -1),
 * then one packet a line, "X Y Press".
 */
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

#define HW_GET_STATUS   1
#define HW_GET_AXIS_X   2
#define HW_GET_AXIS_Y   3
#define HW_GET_PRESSURE 4

typedef struct { int axMin, axMax; } AXIS;
typedef struct { int btn, X, Y, Press; } PACKETS;

static FILE *s_pen;
static int s_axis[2], s_maxPressure;

/* No pen file set: no pad attached. */
int getDeviceInfo(unsigned int nIndex, void *lpOutput)
{
    switch (nIndex) {
    case HW_GET_STATUS:
        *(int *)lpOutput = getenv("VIEW_SIGN_PEN") != NULL;
        return 1;
    case HW_GET_AXIS_X:
    case HW_GET_AXIS_Y: {
        int max = s_axis[nIndex - HW_GET_AXIS_X];
        if (max == -1)
            return -1;
        ((AXIS *)lpOutput)->axMin = 0;
        ((AXIS *)lpOutput)->axMax = max;
        return 1;
    }
    case HW_GET_PRESSURE:
        *(int *)lpOutput = s_maxPressure;
        return 1;
    }
    return -1;
}

int openDevice(void)
{
    const char *path = getenv("VIEW_SIGN_PEN");
    if (!path || !(s_pen = fopen(path, "r")))
        return 1;
    if (fscanf(s_pen, "%d %d %d", &s_axis[0], &s_axis[1], &s_maxPressure) != 3) {
        fclose(s_pen);
        s_pen = NULL;
        return 2;
    }
    return 0;
}

int closeDevice(void)
{
    if (s_pen)
        fclose(s_pen);
    s_pen = NULL;
    return 0;
}

/* One packet a call, paced like a pad; 0 once the pen has gone away. */
int getPackets(PACKETS *p)
{
    usleep(5000);
    if (!s_pen || fscanf(s_pen, "%d %d %d", &p->X, &p->Y, &p->Press) != 3)
        return 0;
    p->btn = p->Press > 0;
    return 1;
}
