/* Stand-in for user32.dll's SendInput, the desktop's input device, on every OS but Windows.
 * The build compiles it to user32.dll.so, the name .NET probes for "user32.dll".
 * For each INPUT it writes one line, appended to the file that the environment variable
 * INTERNETMOUSE_SENDINPUT_LOG names, else to standard output:
 *   mouse dx=<dx> dy=<dy> data=<mouseData> flags=0x<dwFlags>
 *   key vk=0x<wVk> scan=0x<wScan> flags=0x<dwFlags>
 * and returns the count it was given (0 when cbSize is not the size of Windows' INPUT). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef struct { int32_t dx, dy; uint32_t mouseData, dwFlags, time; uintptr_t dwExtraInfo; } MOUSEINPUT;
typedef struct { uint16_t wVk, wScan; uint32_t dwFlags, time; uintptr_t dwExtraInfo; } KEYBDINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;

uint32_t SendInput(uint32_t count, const INPUT *inputs, int32_t size)
{
    if (size != (int32_t)sizeof(INPUT))
        return 0;
    const char *path = getenv("INTERNETMOUSE_SENDINPUT_LOG");
    FILE *out = path ? fopen(path, "a") : stdout;
    if (!out)
        return 0;
    for (uint32_t i = 0; i < count; i++) {
        const INPUT *in = &inputs[i];
        if (in->type == 0)
            fprintf(out, "mouse dx=%d dy=%d data=%d flags=0x%x\n", in->u.mi.dx, in->u.mi.dy,
                    (int32_t)in->u.mi.mouseData, in->u.mi.dwFlags);
        else
            fprintf(out, "key vk=0x%x scan=0x%x flags=0x%x\n", in->u.ki.wVk, in->u.ki.wScan, in->u.ki.dwFlags);
    }
    if (path)
        fclose(out);
    else
        fflush(out);
    return count;
}
