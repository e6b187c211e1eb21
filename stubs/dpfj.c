/* Stand-in for dpfj.dll, the fingerprint data library, which can't be had here (see
   shared/STANDINS.md). It does the real work: FMD conversion between ANSI/INCITS 378-2004 and
   ISO/IEC 19794-2:2005, the DigitalPersona image (a binary PGM here) to FID, and, as NIST's NFIQ
   can't be had, a grade 1 (best) to 5 by the share of 16 x 16 blocks whose grey levels vary. */
#include <string.h>
#include "standin.h"

int dpfj_select_engine(void *device, int engine)
{
    return engine >= 0 && engine <= 2 ? DP_SUCCESS : DP_INVALID_PARAMETER;
}

/* An FMD record: its CBEFF id (ANSI), the 12 header bytes from capture equipment to reserved,
   and its views. */
typedef struct {
    unsigned long cbeff;
    const unsigned char *fields, *views;
    long views_length;
} FMD;

static int fmd_read(int format, const unsigned char *in, long size, FMD *fmd)
{
    long length, off = 12, pos = 0, room;
    int i;
    if (!in || size < 24 || memcmp(in, "FMR", 4)) return 0;
    fmd->cbeff = 0;
    if (format == FMD_ISO) {
        length = get_be(in + 8, 4);
    } else {
        length = get_be(in + 8, 2);
        off = length ? 10 : 14; /* a length of 0: the 4-byte length follows */
        if (!length) length = get_be(in + 10, 4);
        fmd->cbeff = get_be(in + off, 4);
        off += 4;
    }
    if (length > size || off + 12 > length) return 0;
    fmd->fields = in + off;
    fmd->views = in + off + 12;
    room = length - off - 12;
    for (i = 0; i < fmd->fields[10]; i++) {
        if (pos + 4 > room || (pos += 4 + 6 * fmd->views[pos + 3]) + 2 > room) return 0;
        pos += 2 + get_be(fmd->views + pos, 2);
    }
    fmd->views_length = pos;
    return pos <= room;
}

/* Converts each minutia angle: ANSI counts 2 degrees, ISO 360/256 degrees; rounded. */
static void convert_angles(unsigned char *views, int count, int to_iso)
{
    int i, m;
    for (i = 0; i < count; i++) {
        for (m = 0; m < views[3]; m++) {
            unsigned char *angle = views + 4 + 6 * m + 4;
            *angle = to_iso ? (*angle * 512 + 180) / 360 % 256 : (*angle * 360 + 256) / 512 % 180;
        }
        views += 4 + 6 * views[3];
        views += 2 + get_be(views, 2);
    }
}

int dpfj_fmd_convert(int format_in, const unsigned char *in, int size_in, int format_out,
                     unsigned char *out, int *size_out)
{
    FMD fmd;
    long need, off = 12;
    if ((format_in != FMD_ANSI && format_in != FMD_ISO) || (format_out != FMD_ANSI && format_out != FMD_ISO))
        return DP_INVALID_PARAMETER;
    if (!fmd_read(format_in, in, size_in, &fmd)) return DP_INVALID_FMD;
    need = (format_out == FMD_ANSI ? 26 : 24) + fmd.views_length;
    if (format_out == FMD_ANSI && need > 0xFFFF) need += 4;
    if (!out || *size_out < need) {
        *size_out = need;
        return DP_MORE_DATA;
    }
    memcpy(out, in, 8); /* "FMR", version */
    if (format_out == FMD_ISO) {
        put_be(out + 8, need, 4);
    } else if (need > 0xFFFF) { /* a length of 0, then the 4-byte length */
        put_be(out + 8, 0, 2);
        put_be(out + 10, need, 4);
        off = 14;
    } else {
        put_be(out + 8, need, 2);
        off = 10;
    }
    if (format_out == FMD_ANSI) {
        put_be(out + off, fmd.cbeff, 4);
        off += 4;
    }
    memcpy(out + off, fmd.fields, 12);
    memcpy(out + off + 12, fmd.views, fmd.views_length);
    if (format_in != format_out) convert_angles(out + off + 12, fmd.fields[10], format_out == FMD_ISO);
    *size_out = need;
    return DP_SUCCESS;
}

int dpfj_dp_fid_convert(const unsigned char *in, int size, int format_out, int resolution, int rotate180,
                        unsigned char *out, int *size_out)
{
    int width, height;
    const unsigned char *pixels = pgm_pixels(in, size, &width, &height);
    if (!pixels) return DP_INVALID_PARAMETER;
    return fid_write(format_out, pixels, width, height, resolution, rotate180, out, size_out);
}

static int grade(const unsigned char *pixels, int width, int height)
{
    int bx, by, x, y, blocks = 0, varied = 0;
    for (by = 0; by + 16 <= height; by += 16) {
        for (bx = 0; bx + 16 <= width; bx += 16) {
            double sum = 0, squares = 0, mean;
            for (y = by; y < by + 16; y++) {
                for (x = bx; x < bx + 16; x++) {
                    sum += pixels[(long)y * width + x];
                    squares += pixels[(long)y * width + x] * pixels[(long)y * width + x];
                }
            }
            mean = sum / 256;
            blocks++;
            if (squares / 256 - mean * mean > 100) varied++; /* standard deviation over 10 */
        }
    }
    if (!blocks) return 5;
    return varied == blocks ? 1 : 5 - varied * 5 / blocks; /* 80 % or more: 1, ... less than 20 %: 5 */
}

int dpfj_quality_nfiq_from_fid(int format, const unsigned char *fid, int size, int view, int algorithm,
                               int *score)
{
    const unsigned char *pixels;
    int width, height;
    if ((algorithm != 1 && algorithm != 2) || fid_view(format, fid, size, view, &pixels, &width, &height))
        return DP_INVALID_PARAMETER;
    *score = grade(pixels, width, height);
    return DP_SUCCESS;
}

int dpfj_quality_nfiq_from_raw(const unsigned char *data, int size, int width, int height, int dpi, int bpp,
                               int algorithm, int *score)
{
    if ((algorithm != 1 && algorithm != 2) || !data || bpp != 8 || width < 1 || height < 1
        || size < (long)width * height)
        return DP_INVALID_PARAMETER;
    *score = grade(data, width, height);
    return DP_SUCCESS;
}
