/* Part of the native stand-ins (see shared/STANDINS.md): the PGM finger image and the FID record
   (ANSI/INCITS 381-2004, ISO/IEC 19794-4:2005), used by the dpfpdd and dpfj stand-ins alike. */
#include <ctype.h>
#include <string.h>
#include "standin.h"

unsigned long get_be(const unsigned char *p, int n)
{
    unsigned long v = 0;
    while (n--) v = (v << 8) | *p++;
    return v;
}

void put_be(unsigned char *p, unsigned long v, int n)
{
    while (n--) {
        p[n] = v & 0xFF;
        v >>= 8;
    }
}

const unsigned char *pgm_pixels(const unsigned char *buf, long size, int *width, int *height)
{
    long v[3], pos = 2;
    int i;
    if (!buf || size < 2 || buf[0] != 'P' || buf[1] != '5') return NULL;
    for (i = 0; i < 3; i++) {
        while (pos < size && isspace(buf[pos])) pos++;
        if (pos >= size || !isdigit(buf[pos])) return NULL;
        for (v[i] = 0; pos < size && isdigit(buf[pos]) && v[i] < 100000; pos++) v[i] = v[i] * 10 + buf[pos] - '0';
    }
    if (pos >= size || !isspace(buf[pos++]) || v[2] != 255 || v[0] < 1 || v[1] < 1 || v[0] * v[1] > size - pos)
        return NULL;
    *width = (int)v[0];
    *height = (int)v[1];
    return buf + pos;
}

static int fid_header_length(int format)
{
    return format == FID_ANSI ? 36 : format == FID_ISO ? 32 : 0;
}

int fid_write(int format, const unsigned char *pixels, int width, int height, int res, int rotate,
              unsigned char *out, int *size)
{
    int head = fid_header_length(format), pixel_count = width * height, i;
    int need = head + 14 + pixel_count;
    unsigned char *p;
    if (!head) return DP_INVALID_PARAMETER;
    if (!out || *size < need) {
        *size = need;
        return DP_MORE_DATA;
    }
    memset(out, 0, need);
    memcpy(out, "FIR\0" "010", 8);
    put_be(out + 8, need, 6);
    p = out + head - 18; /* past the CBEFF product id (ANSI only), left 0 */
    put_be(p + 2, 31, 2); /* image acquisition level */
    p[4] = 1;            /* number of fingers */
    p[5] = 1;            /* scale units: pixels per inch */
    for (i = 0; i < 4; i++) put_be(p + 6 + 2 * i, res, 2); /* scan and image resolution, x and y */
    p[14] = 8;           /* pixel depth */
    p = out + head;      /* finger image header */
    put_be(p, 14 + pixel_count, 4);
    p[5] = 1;            /* count of views */
    p[6] = 1;            /* view number */
    put_be(p + 9, width, 2);
    put_be(p + 11, height, 2);
    for (i = 0; i < pixel_count; i++) p[14 + i] = pixels[rotate ? pixel_count - 1 - i : i];
    *size = need;
    return DP_SUCCESS;
}

int fid_view(int format, const unsigned char *fid, int size, int idx,
             const unsigned char **pixels, int *width, int *height)
{
    long off = fid_header_length(format), length = 0;
    if (!off || !fid || size < off || memcmp(fid, "FIR", 4) || idx < 0) return DP_INVALID_PARAMETER;
    for (;;) {
        if (off + 14 > size) return DP_INVALID_PARAMETER;
        length = get_be(fid + off, 4);
        if (length < 14 || off + length > size) return DP_INVALID_PARAMETER;
        if (idx-- == 0) break;
        off += length;
    }
    *width = get_be(fid + off + 9, 2);
    *height = get_be(fid + off + 11, 2);
    if ((long)*width * *height > length - 14) return DP_INVALID_PARAMETER;
    *pixels = fid + off + 14;
    return DP_SUCCESS;
}
