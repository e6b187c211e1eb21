/* Stand-in for dpfpdd.dll, the fingerprint reader's device driver, which can't be had here (see
   shared/STANDINS.md): one plain reader, no device behind it. A finger lies on it while the PGM file
   named by DPFPDD_FINGER (finger.pgm when unset) exists; a scan puts that image at the top left of
   a white frame. Trace lines go to the file named by DPFPDD_TRACE. */
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include "standin.h"

#define READER_NAME "stand-in reader (no device)"
#define WIDTH 320
#define HEIGHT 360
#define RES 500

typedef struct { int major, minor, maintenance; } VER_INFO;
typedef struct {
    int size;
    char name[1024];
    char vendor_name[128], product_name[128], serial_num[128];
    short vendor_id, product_id;
    VER_INFO hw_ver, fw_ver;
    int bcd_rev, modality, technology;
} DEV_INFO;
typedef struct { int size, status, finger_detected; char data[1]; } DEV_STATUS;
typedef struct {
    int size, can_capture_image, can_stream_image, can_extract_features, can_match, can_identify,
        has_fp_storage, indicator_type, has_pwr_mgmt, has_calibration, piv_compliant, resolution_cnt,
        resolutions[10];
} DEV_CAPS;
typedef struct { int size, image_fmt, image_proc, image_res; } CAPTURE_PARAM;
typedef struct { int size, width, height, res, bpp; } IMAGE_INFO;
typedef struct { int size, success, quality, score; IMAGE_INFO info; } CAPTURE_RESULT;
typedef struct {
    int size, error;
    CAPTURE_PARAM parms;
    CAPTURE_RESULT result;
    int image_size;
    unsigned char *image_data;
} CALLBACK_DATA_0;
typedef void (*CAPTURE_CALLBACK)(void *context, int reserved, int size, CALLBACK_DATA_0 *data);
typedef struct { int priority; } DEVICE;

_Static_assert(sizeof(DEV_INFO) == 1452, "DPFPDD_DEV_INFO as in NativeMethods.cs");

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int initialised, busy, streaming;
static volatile int canceled;
static int led_mode[4], led_on[4];
static DEVICE *async_owner;
static pthread_t async_thread;
static struct { CAPTURE_PARAM parms; void *context; CAPTURE_CALLBACK callback; } async;

int dpfpdd_init(void)
{
    if (initialised) return DP_ALREADY_INITIALIZED;
    initialised = 1;
    return DP_SUCCESS;
}

int dpfpdd_exit(void)
{
    initialised = 0;
    return DP_SUCCESS;
}

int dpfpdd_query_devices(int *count, DEV_INFO *infos)
{
    if (!infos || *count < 1) {
        *count = 1;
        return DP_MORE_DATA;
    }
    memset((char *)infos + sizeof(int), 0, sizeof(DEV_INFO) - sizeof(int));
    strcpy(infos->name, READER_NAME);
    strcpy(infos->vendor_name, "stand-in vendor");
    strcpy(infos->product_name, "stand-in fingerprint reader");
    strcpy(infos->serial_num, "STAND-IN-0001");
    infos->vendor_id = 1;
    infos->product_id = 2;
    infos->hw_ver = (VER_INFO){ 1, 0, 0 };
    infos->fw_ver = (VER_INFO){ 2, 0, 0 };
    infos->modality = 2;   /* DP_AREA */
    infos->technology = 1; /* DP_OPTICAL */
    *count = 1;
    return DP_SUCCESS;
}

int dpfpdd_open_ext(const char *name, int priority, DEVICE **device)
{
    if (!name || strcmp(name, READER_NAME)) return DP_INVALID_DEVICE;
    if (priority != 2 && priority != 4) return DP_INVALID_PARAMETER;
    *device = malloc(sizeof(DEVICE));
    (*device)->priority = priority;
    return DP_SUCCESS;
}

static int cancel_capture(void)
{
    pthread_mutex_lock(&lock);
    if (busy) canceled = 1;
    pthread_mutex_unlock(&lock);
    return DP_SUCCESS;
}

int dpfpdd_close(DEVICE *device)
{
    if (!device) return DP_INVALID_DEVICE;
    /* An asynchronous capture of this device ends before the device does. */
    if (async_owner == device && !pthread_equal(pthread_self(), async_thread)) {
        cancel_capture();
        while (async_owner == device) usleep(1000);
    }
    free(device);
    return DP_SUCCESS;
}

static const char *finger_path(void)
{
    const char *path = getenv("DPFPDD_FINGER");
    return path ? path : "finger.pgm";
}

static int finger_present(void)
{
    return access(finger_path(), F_OK) == 0;
}

int dpfpdd_get_device_status(DEVICE *device, DEV_STATUS *status)
{
    if (!device) return DP_INVALID_DEVICE;
    status->status = busy ? 1 : 0; /* DP_STATUS_BUSY : DP_STATUS_READY */
    status->finger_detected = finger_present();
    status->data[0] = 0;
    return DP_SUCCESS;
}

int dpfpdd_get_device_capabilities(DEVICE *device, DEV_CAPS *caps)
{
    if (!device) return DP_INVALID_DEVICE;
    memset((char *)caps + sizeof(int), 0, sizeof(DEV_CAPS) - sizeof(int));
    caps->can_capture_image = 1;
    caps->can_stream_image = 1;
    caps->resolution_cnt = 1;
    caps->resolutions[0] = RES;
    return DP_SUCCESS;
}

/* Checks the capture parameters and the buffer: DP_SUCCESS when a scan can fill it. */
static int check_buffer(DEVICE *device, const CAPTURE_PARAM *parms, int *size, unsigned char *data)
{
    int need = 0, ret;
    if (!device) return DP_INVALID_DEVICE;
    if (parms->image_res != RES) return DP_INVALID_PARAMETER;
    ret = fid_write(parms->image_fmt, NULL, WIDTH, HEIGHT, RES, 0, NULL, &need);
    if (ret != DP_MORE_DATA) return ret;
    if (!data || *size < need) {
        *size = need;
        return DP_MORE_DATA;
    }
    return DP_SUCCESS;
}

/* Reads the finger file into a white frame and writes it as the FID asked for. */
static void scan(const CAPTURE_PARAM *parms, unsigned char *data, int *size)
{
    unsigned char frame[WIDTH * HEIGHT];
    unsigned char *file = NULL;
    const unsigned char *pixels;
    long length = 0;
    int width, height, y;
    FILE *f = fopen(finger_path(), "rb");
    if (f && fseek(f, 0, SEEK_END) == 0 && (length = ftell(f)) > 0 && (file = malloc(length))) {
        rewind(f);
        length = fread(file, 1, length, f);
    }
    if (f) fclose(f);
    memset(frame, 255, sizeof frame);
    if ((pixels = pgm_pixels(file, length, &width, &height)))
        for (y = 0; y < height && y < HEIGHT; y++)
            memcpy(frame + y * WIDTH, pixels + (long)y * width, width < WIDTH ? width : WIDTH);
    free(file);
    fid_write(parms->image_fmt, frame, WIDTH, HEIGHT, RES, 0, data, size);
}

static void fill_result(CAPTURE_RESULT *result, int quality)
{
    result->success = quality == DP_QUALITY_GOOD;
    result->quality = quality;
    result->score = 0;
    result->info = (IMAGE_INFO){ sizeof(IMAGE_INFO), WIDTH, HEIGHT, RES, 8 };
}

static int begin_capture(void)
{
    int ok;
    pthread_mutex_lock(&lock);
    ok = !busy;
    if (ok) {
        busy = 1;
        canceled = 0;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

static void end_capture(void)
{
    pthread_mutex_lock(&lock);
    busy = 0;
    pthread_mutex_unlock(&lock);
}

/* Waits for a finger up to timeout ms (-1: no limit); gives the capture quality. */
static int wait_finger(int timeout)
{
    int waited;
    for (waited = 0;; waited += 10) {
        if (canceled) return DP_QUALITY_CANCELED;
        if (finger_present()) return DP_QUALITY_GOOD;
        if (timeout >= 0 && waited >= timeout) return DP_QUALITY_TIMED_OUT;
        usleep(10000);
    }
}

int dpfpdd_capture(DEVICE *device, CAPTURE_PARAM *parms, int timeout, CAPTURE_RESULT *result, int *size,
                   unsigned char *data)
{
    int ret = check_buffer(device, parms, size, data);
    if (ret != DP_SUCCESS) return ret;
    if (!begin_capture()) return DP_DEVICE_BUSY;
    fill_result(result, wait_finger(timeout));
    if (result->success) scan(parms, data, size);
    end_capture();
    return DP_SUCCESS;
}

static void *capture_thread(void *arg)
{
    CALLBACK_DATA_0 data;
    DEVICE *device = arg;
    typeof(async) request = async; /* a capture started from the callback sets async anew */
    memset(&data, 0, sizeof data);
    data.size = sizeof data;
    data.parms = request.parms;
    data.result.size = sizeof data.result;
    fill_result(&data.result, wait_finger(-1));
    if (data.result.success) {
        check_buffer(device, &data.parms, &data.image_size, NULL);
        data.image_data = malloc(data.image_size);
        scan(&data.parms, data.image_data, &data.image_size);
    }
    end_capture();
    request.callback(request.context, 0, sizeof data, &data);
    free(data.image_data);
    pthread_mutex_lock(&lock);
    if (pthread_equal(pthread_self(), async_thread)) async_owner = NULL; /* no capture started since */
    pthread_mutex_unlock(&lock);
    return NULL;
}

int dpfpdd_capture_async(DEVICE *device, CAPTURE_PARAM *parms, void *context, CAPTURE_CALLBACK callback)
{
    int size = 0, ret = check_buffer(device, parms, &size, NULL);
    if (ret != DP_MORE_DATA) return ret;
    if (!begin_capture()) return DP_DEVICE_BUSY;
    async.parms = *parms;
    async.context = context;
    async.callback = callback;
    pthread_mutex_lock(&lock);
    async_owner = device;
    pthread_create(&async_thread, NULL, capture_thread, device);
    pthread_detach(async_thread);
    pthread_mutex_unlock(&lock);
    return DP_SUCCESS;
}

int dpfpdd_cancel(DEVICE *device)
{
    return device ? cancel_capture() : DP_INVALID_DEVICE;
}

int dpfpdd_reset(DEVICE *device)
{
    return dpfpdd_cancel(device);
}

int dpfpdd_calibrate(DEVICE *device)
{
    return device ? DP_SUCCESS : DP_INVALID_DEVICE;
}

int dpfpdd_start_stream(DEVICE *device)
{
    if (!device) return DP_INVALID_DEVICE;
    streaming = 1;
    return DP_SUCCESS;
}

int dpfpdd_stop_stream(DEVICE *device)
{
    if (!device) return DP_INVALID_DEVICE;
    streaming = 0;
    return DP_SUCCESS;
}

int dpfpdd_get_stream_image(DEVICE *device, CAPTURE_PARAM *parms, CAPTURE_RESULT *result, int *size,
                            unsigned char *data)
{
    int ret;
    if (!device) return DP_INVALID_DEVICE;
    if (!streaming) return DP_FAILURE;
    if ((ret = check_buffer(device, parms, size, data)) != DP_SUCCESS) return ret;
    fill_result(result, finger_present() ? DP_QUALITY_GOOD : DP_QUALITY_NO_FINGER);
    scan(parms, data, size);
    return DP_SUCCESS;
}

/* Sets the state of the LED id (every LED for ALL); 0 for an id that Constants.LedId lacks. */
static int set_led(int *leds, int id, int value)
{
    static const int ids[] = { 0x01, 0x04, 0x08, 0x10 };
    int i, found = 0;
    for (i = 0; i < 4; i++) {
        if (id == ids[i] || id == 0x7FFFFFFF) {
            leds[i] = value;
            found = 1;
        }
    }
    return found;
}

int dpfpdd_led_config(DEVICE *device, int id, int mode, void *reserved)
{
    if (!device) return DP_INVALID_DEVICE;
    if (mode != 1 && mode != 2) return DP_INVALID_PARAMETER; /* DEFAULT, CUSTOM */
    return set_led(led_mode, id, mode) ? DP_SUCCESS : DP_INVALID_PARAMETER;
}

int dpfpdd_led_ctrl(DEVICE *device, int id, int command)
{
    if (!device) return DP_INVALID_DEVICE;
    if (command != 0 && command != 1) return DP_INVALID_PARAMETER; /* OFF, ON */
    return set_led(led_on, id, command) ? DP_SUCCESS : DP_INVALID_PARAMETER;
}

void dpfpdd_trace_start(const char *name, char **context)
{
    *context = strdup(name ? name : "");
}

void dpfpdd_trace_dispose(char *context)
{
    free(context);
}

static void trace_line(const char *context, const char *format, ...)
{
    const char *path = getenv("DPFPDD_TRACE");
    FILE *f;
    va_list args;
    if (!path || !context || !(f = fopen(path, "a"))) return;
    fprintf(f, "%s: ", context);
    va_start(args, format);
    vfprintf(f, format, args);
    va_end(args);
    fputc('\n', f);
    fclose(f);
}

void dpfpdd_trace(const char *context, const char *description)
{
    trace_line(context, "%s", description);
}

void dpfpdd_trace_error(const char *context, const char *description, int error)
{
    trace_line(context, "%s error 0x%08X", description, error);
}

void dpfpdd_trace_result(const char *context, const char *description, int result)
{
    trace_line(context, "%s result 0x%08X", description, result);
}
