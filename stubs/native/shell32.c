/* Stand-in for the three shell32.dll calls of DropTarget.cs (DragAcceptFiles, DragQueryFile,
 * DragFinish), which Linux lacks. Built as libshell32.so beside the exe, where Mono finds it for
 * "shell32.dll":  gcc -shared -fPIC -O2 -o libshell32.so shell32.c
 * An HDROP is a Windows DROPFILES block (malloc'ed by the sender: Marshal.AllocHGlobal is malloc
 * under Mono on Linux). Names are UTF-16 when fWide, else 8-bit (widened byte by byte). */
#include <stdint.h>
#include <stdlib.h>

typedef struct {
    uint32_t pFiles;           /* offset of the file list from the start of the block */
    int32_t x, y;              /* POINT pt */
    int32_t fNC;
    int32_t fWide;
} DROPFILES;

/* Mono has no shell drag source to register with. */
void DragAcceptFiles(void *hwnd, int32_t accept) { (void)hwnd; (void)accept; }

/* Windows semantics: iFile 0xFFFFFFFF -> number of files; buf NULL -> length of name iFile;
 * else copies up to cch-1 chars plus a terminator and returns the chars copied. */
uint32_t DragQueryFile(void *hDrop, uint32_t iFile, uint16_t *buf, uint32_t cch)
{
    const DROPFILES *df = hDrop;
    const char *p = (const char *)hDrop + df->pFiles;
    int wide = df->fWide != 0, size = wide ? 2 : 1;
    uint32_t n = 0;
    for (;;) {
        uint32_t len = 0;
        while (wide ? ((const uint16_t *)p)[len] : ((const uint8_t *)p)[len]) len++;
        if (len == 0) return iFile == 0xFFFFFFFFu ? n : 0;   /* end of the list */
        if (n == iFile) {
            uint32_t i;
            if (!buf) return len;
            if (cch == 0) return 0;
            if (len > cch - 1) len = cch - 1;
            for (i = 0; i < len; i++) buf[i] = wide ? ((const uint16_t *)p)[i] : ((const uint8_t *)p)[i];
            buf[len] = 0;
            return len;
        }
        p += (len + 1) * size;
        n++;
    }
}

void DragFinish(void *hDrop) { free(hDrop); }
