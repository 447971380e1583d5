/*
 * Stand-in for Windows' ole32.dll, which this machine lacks: only the functions that DragDrop
 * calls, plus DropTargetForWindow, which gives the target registered for a window as OLE's drag
 * loop finds it. Built as libole32.so, which Mono loads for [DllImport("ole32.dll")].
 */
#include <stdint.h>
#include <stdlib.h>

#define S_OK 0
#define S_FALSE 1
#define E_OUTOFMEMORY ((int32_t)0x8007000E)
#define DRAGDROP_E_NOTREGISTERED ((int32_t)0x80040100)
#define DRAGDROP_E_ALREADYREGISTERED ((int32_t)0x80040101)
#define DRAGDROP_E_INVALIDHWND ((int32_t)0x80040102)
#define TYMED_HGLOBAL 1
#define MAX_TARGETS 64

typedef struct Unknown Unknown;

typedef struct
{
    int32_t (*QueryInterface)(Unknown *self, const void *iid, void **object);
    uint32_t (*AddRef)(Unknown *self);
    uint32_t (*Release)(Unknown *self);
} UnknownVtbl;

struct Unknown
{
    const UnknownVtbl *vtbl;
};

/* ComTypes.STGMEDIUM as Mono marshals it: its fields in the order Mono declares them. */
typedef struct
{
    Unknown *pUnkForRelease;
    uint32_t tymed;
    void *handle;
} STGMEDIUM;

static int initCount;
static struct
{
    void *hwnd;
    Unknown *target;
} targets[MAX_TARGETS];

static int FindWindow(void *hwnd)
{
    for (int i = 0; i < MAX_TARGETS; i++)
    {
        if (targets[i].hwnd == hwnd)
        {
            return i;
        }
    }
    return -1;
}

int32_t OleInitialize(void *reserved)
{
    return initCount++ == 0 ? S_OK : S_FALSE;
}

void OleUninitialize(void)
{
    if (initCount > 0)
    {
        initCount--;
    }
}

int32_t RegisterDragDrop(void *hwnd, Unknown *target)
{
    if (hwnd == NULL)
    {
        return DRAGDROP_E_INVALIDHWND;
    }
    if (FindWindow(hwnd) >= 0)
    {
        return DRAGDROP_E_ALREADYREGISTERED;
    }
    int slot = FindWindow(NULL);
    if (slot < 0)
    {
        return E_OUTOFMEMORY;
    }
    target->vtbl->AddRef(target);
    targets[slot].hwnd = hwnd;
    targets[slot].target = target;
    return S_OK;
}

int32_t RevokeDragDrop(void *hwnd)
{
    int slot = hwnd == NULL ? -1 : FindWindow(hwnd);
    if (slot < 0)
    {
        return DRAGDROP_E_NOTREGISTERED;
    }
    Unknown *target = targets[slot].target;
    targets[slot].hwnd = NULL;
    targets[slot].target = NULL;
    target->vtbl->Release(target);
    return S_OK;
}

void ReleaseStgMedium(STGMEDIUM *medium)
{
    if (medium->pUnkForRelease != NULL)
    {
        medium->pUnkForRelease->vtbl->Release(medium->pUnkForRelease);
    }
    else if (medium->tymed == TYMED_HGLOBAL)
    {
        free(medium->handle);
    }
    medium->tymed = 0;
    medium->handle = NULL;
    medium->pUnkForRelease = NULL;
}

/* The stand-in's own export: the target registered for hwnd, or NULL. */
Unknown *DropTargetForWindow(void *hwnd)
{
    int slot = hwnd == NULL ? -1 : FindWindow(hwnd);
    return slot < 0 ? NULL : targets[slot].target;
}
