/* Stand-in for the Windows compositor calls of user32.dll and gdi32.dll that OverlayLayer makes
   (a host these machines lack). Mono loads it through the dllmap entries of dllmap.config.
   Bitmaps are real memory; layers are not drawn but told on stderr. */
#include <stdio.h>
#include <stdlib.h>

typedef struct { int length, width, height; short planes, bits; int compression, image_size,
    x_resolution, y_resolution, colors, important_colors; } bitmap_header;
typedef struct { int x, y; } point;
typedef struct { int width, height; } size;
typedef struct { unsigned char operation, flags, opacity, alpha_format; } blend;
typedef struct { void *selected; } device_context;
typedef struct { void *bits; } bitmap;

static bitmap stock_bitmap;

void *CreateCompatibleDC(void *source) {
    device_context *dc = malloc(sizeof *dc);
    if (dc) dc->selected = &stock_bitmap;
    return dc;
}

void *CreateDIBSection(void *dc, bitmap_header *info, int colors, void **bits, void *section, int offset) {
    bitmap *dib = malloc(sizeof *dib);
    *bits = NULL;
    if (!dib) return NULL;
    dib->bits = calloc((size_t)info->width * abs(info->height), info->bits / 8);
    if (!dib->bits) { free(dib); return NULL; }
    *bits = dib->bits;
    return dib;
}

void *SelectObject(void *dc, void *object) {
    device_context *context = dc;
    void *previous = context->selected;
    context->selected = object;
    return previous;
}

int DeleteObject(void *object) {
    bitmap *dib = object;
    if (dib == &stock_bitmap) return 1;
    free(dib->bits);
    free(dib);
    return 1;
}

int DeleteDC(void *dc) { free(dc); return 1; }

int ShowWindow(void *window, int command) {
    if (command == 0) fprintf(stderr, "layer %p hidden\n", window);
    return 1;
}

int SetWindowPos(void *window, void *insert_after, int x, int y, int width, int height, unsigned flags) { return 1; }

/* No pointer device: the caller falls back to the cue's position. */
int GetPhysicalCursorPos(point *position) { return 0; }

int SetWindowDisplayAffinity(void *window, unsigned affinity) { return 1; }

int UpdateLayeredWindow(void *window, void *dest, point *location, size *extent, void *source,
    point *offset, unsigned key, blend *blending, unsigned flags) {
    fprintf(stderr, "layer %p placed at %d,%d size %dx%d opacity %d\n", window,
        location->x, location->y, extent->width, extent->height, blending->opacity);
    return 1;
}
