/* Stand-in for the Windows console functions that BufferedConsole imports from kernel32.dll,
   for machines without the Windows console. It writes to the terminal with ANSI escape codes and
   turns characters from the output code page into UTF-8 with iconv. src/App.config maps
   kernel32.dll to the libkernel32.so that the build makes from this file. */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

typedef struct { uint16_t x, y; } Coord;
typedef struct { uint16_t left, top, right, bottom; } SmallRect;
typedef struct { uint16_t character, attributes; } CharInfo;

static int outputCodePage = 437;

static iconv_t OpenCodePage(int page) {
    char name[16];
    snprintf(name, sizeof name, "CP%d", page);
    return iconv_open("UTF-8", name);
}

intptr_t GetStdHandle(int device) {
    return device >= -12 && device <= -10 ? -10 - device : -1;
}

int GetConsoleOutputCP(void) {
    return outputCodePage;
}

int SetConsoleOutputCP(int page) {
    iconv_t cd = OpenCodePage(page);
    if (cd == (iconv_t)-1) return 0;
    iconv_close(cd);
    outputCodePage = page;
    return 1;
}

/* Windows keeps blue in bit 0 and red in bit 2; ANSI has them the other way round. */
static int AnsiColour(int colour) {
    return ((colour & 1) << 2) | (colour & 2) | ((colour & 4) >> 2);
}

static void PutCell(FILE *out, iconv_t cd, unsigned char c) {
    if (c == 0) {
        fputc(' ', out);
    } else if (c < 32) {
        fprintf(out, "\xE2\x90%c", 0x80 + c); /* U+2400 plus the code */
    } else {
        char utf8[8], *in = (char *)&c, *to = utf8;
        size_t inLeft = 1, outLeft = sizeof utf8;
        if (iconv(cd, &in, &inLeft, &to, &outLeft) == (size_t)-1) *to++ = '?';
        fwrite(utf8, 1, to - utf8, out);
    }
}

int WriteConsoleOutputA(intptr_t handle, const CharInfo *cells, Coord bufferSize, Coord bufferPosition, SmallRect *writeRegion) {
    char *data = NULL;
    size_t size = 0;
    FILE *out = open_memstream(&data, &size);
    iconv_t cd = OpenCodePage(outputCodePage);
    int last = -1;
    for (int y = writeRegion->top; y <= writeRegion->bottom; y++) {
        const CharInfo *row = cells + (bufferPosition.y + y - writeRegion->top) * bufferSize.x + bufferPosition.x;
        fprintf(out, "\033[%d;%dH", y + 1, writeRegion->left + 1);
        for (int x = 0; x <= writeRegion->right - writeRegion->left; x++) {
            int attributes = row[x].attributes & 0xFF;
            if (attributes != last) {
                int fg = AnsiColour(attributes) + (attributes & 8 ? 90 : 30);
                int bg = AnsiColour(attributes >> 4) + (attributes & 0x80 ? 100 : 40);
                fprintf(out, "\033[%d;%dm", fg, bg);
                last = attributes;
            }
            PutCell(out, cd, (unsigned char)row[x].character);
        }
    }
    fputs("\033[0m", out);
    fclose(out);
    iconv_close(cd);
    for (size_t done = 0; done < size;) {
        ssize_t n = write((int)handle, data + done, size - done);
        if (n <= 0) break;
        done += n;
    }
    free(data);
    return 1;
}
