/*
 * Stand-in for Windows' shell32.dll, which this machine lacks: DragQueryFileW over a DROPFILES
 * block of wide names, the one function DragDrop calls. Built as libshell32.so.
 */
#include <stdint.h>
#include <string.h>

typedef struct
{
    uint32_t pFiles;
    int32_t x;
    int32_t y;
    int32_t fNC;
    int32_t fWide;
} DROPFILES;

/* The count for iFile 0xFFFFFFFF, else the name's length; the name is copied when a buffer is given. */
uint32_t DragQueryFileW(void *hDrop, uint32_t iFile, uint16_t *lpszFile, uint32_t cch)
{
    const uint16_t *name = (const uint16_t *)((const char *)hDrop + ((const DROPFILES *)hDrop)->pFiles);
    uint32_t index = 0;
    while (*name != 0)
    {
        uint32_t length = 0;
        while (name[length] != 0)
        {
            length++;
        }
        if (index == iFile)
        {
            if (lpszFile == NULL || cch == 0)
            {
                return length;
            }
            uint32_t copied = length < cch - 1 ? length : cch - 1;
            memcpy(lpszFile, name, copied * sizeof(uint16_t));
            lpszFile[copied] = 0;
            return copied;
        }
        name += length + 1;
        index++;
    }
    return iFile == 0xFFFFFFFF ? index : 0;
}
