/* Stand-in for Windows' user32.dll, which Linux lacks: only MessageBoxW, the one member
   Program.cs calls. It writes the box's caption and text to standard output as UTF-8 and
   returns IDOK (1), as pressing OK does.
   Build: gcc -shared -fPIC -o stubs/libuser32.dll.so stubs/user32.c (found through LD_LIBRARY_PATH). */
#include <stdio.h>
#include <uchar.h>

static void put_utf8(const char16_t *s)
{
    for (; s && *s; s++) {
        unsigned long c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) putchar((int)c);
        else if (c < 0x800) { putchar(0xC0 | c >> 6); putchar(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { putchar(0xE0 | c >> 12); putchar(0x80 | (c >> 6 & 0x3F)); putchar(0x80 | (c & 0x3F)); }
        else { putchar(0xF0 | c >> 18); putchar(0x80 | (c >> 12 & 0x3F)); putchar(0x80 | (c >> 6 & 0x3F)); putchar(0x80 | (c & 0x3F)); }
    }
}

int MessageBoxW(void *hWnd, const char16_t *text, const char16_t *caption, unsigned type)
{
    (void)hWnd; (void)type;
    printf("[Message box] ");
    put_utf8(caption);
    printf("\n");
    put_utf8(text);
    printf("\n");
    fflush(stdout);
    return 1; /* IDOK */
}
