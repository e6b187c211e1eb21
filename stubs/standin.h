/* Shared by the native stand-ins in this folder (see shared/STANDINS.md): the codes of
   Constants.cs, and the image formats that the reader and the data library both use. */
#ifndef STANDIN_H
#define STANDIN_H

#define DP_SUCCESS 0x00000000
#define DP_FAILURE 0x05BA000B
#define DP_MORE_DATA 0x05BA000D
#define DP_ALREADY_INITIALIZED 0x05BA000E
#define DP_INVALID_PARAMETER 0x05BA0014
#define DP_INVALID_DEVICE 0x05BA0015
#define DP_DEVICE_BUSY 0x05BA001E
#define DP_INVALID_FMD 0x05BA00C9

#define DP_QUALITY_GOOD 0x00000000
#define DP_QUALITY_TIMED_OUT 0x00000001
#define DP_QUALITY_CANCELED 0x00000002
#define DP_QUALITY_NO_FINGER 0x00000004

#define FMD_ANSI 0x001B0001
#define FMD_ISO 0x01010001
#define FID_ANSI 0x001B0401
#define FID_ISO 0x01010007

/* Big-endian fields. */
unsigned long get_be(const unsigned char *p, int n);
void put_be(unsigned char *p, unsigned long v, int n);

/* The pixels of a binary PGM (P5, maxval 255) in buf, or NULL when buf holds none. */
const unsigned char *pgm_pixels(const unsigned char *buf, long size, int *width, int *height);

/* Writes a one-view 8-bit FID of the pixels, turned by 180 degrees when rotate is set.
   No buffer, or one smaller than *size: *size gets the size needed and DP_MORE_DATA. */
int fid_write(int format, const unsigned char *pixels, int width, int height, int res, int rotate,
              unsigned char *out, int *size);

/* Finds view idx of an FID: its pixels and size; DP_INVALID_PARAMETER when there is none. */
int fid_view(int format, const unsigned char *fid, int size, int idx,
             const unsigned char **pixels, int *width, int *height);

#endif
