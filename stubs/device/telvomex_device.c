// Stand-in for hidapi and libusb-1.0: a simulated cluster of TelvoMex devices behind their C calls.
// The clusters come from the description file (see devices.txt); each cluster is one USB HID device
// (VID 0x1209, PID 0xB151) whose serial is the cluster serial. Requests and replies are the 64-byte
// packets of TelvoMexMobile.Transact: bytes 0-1 offset, 2-3 total length, 4 bytes in this packet,
// 5 flags (0x80 = error), 6 address, data from byte 7 (the first data byte echoes the command).
#define _GNU_SOURCE
#include <dlfcn.h>
#include <math.h>
#include <pthread.h>
#include <stdarg.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/types.h>
#include <time.h>
#include <unistd.h>
#include <wchar.h>

enum { VID = 0x1209, PID = 0xB151 };
enum { MAX_CLUSTERS = 32, MAX_DEVICES = 16, NVM_SIZE = 128, ASSAY_SIZE = 64, MAX_ERRORS = 64 };
enum { PACKET = 64, HEADER = 7, PACKET_DATA = PACKET - HEADER, MAX_REQUEST = 1024, MAX_REPLY = 65535 };
enum { SECONDS_PER_POINT = 30, HEAT_CHANNELS = 2, NOISE = 4 };

enum Command
{
    GET_DEVICE_INFO = 0x02, GET_DEVICE_STATUS = 0x03, GET_PD_DATA = 0x04, SET_TEST_STATE = 0x05,
    GET_HEATER_DATA = 0x07, GET_HEATER_PARAM = 0x08, SET_HEATER_PARAM = 0x09, HEAT_CONTROL = 0x10,
    GET_RAW_DETECTOR_DATA = 0x22, DETECTOR_CONTROL = 0x34, ENUMERATE = 0x35, GET_ASSAY_INFO = 0x37,
    WRITE_ASSAY = 0x38, SET_ASSAY_STATUS = 0x39, GET_INCLINATION = 0x3A, GET_NVM_DATA = 0x40,
    SET_NVM_DATA = 0x41, CONFIRM = 0x42, GET_ERRORS = 0x45, SET_DISPLAYED_DATA = 0x46,
    GET_POWER_INFO = 0x49, GET_DEVICE_STATUS_BUFFERED = 0x53, ERROR_RESET = 0x78
};

// Error byte of an error reply (flags 0x80): data = [error][command][error].
enum DeviceError
{
    UNKNOWN_COMMAND = 0x05, WRONG_ADDRESS = 0x0A, CLUSTER_CHANGED = 0x0B, COMMAND_SPECIFIC = 0xA0,
    INVALID_HEADER = 0xC0, INVALID_PACKET_SEQUENCE = 0xC1
};

enum DeviceStatus { INITIALIZATION, AVAILABLE, READY, IN_PROGRESS, FINISHED, ERROR, WARNING, MAINTENANCE, FIRMWARE_UPDATE };
enum AssayStatus { ASSAY_READY, ASSAY_INJECTED, ASSAY_OUT };
enum Flag { FLAG_CLUSTER_CHANGED = 0x01, FLAG_USER_INTERRUPTED = 0x02 };

typedef struct { int sigmoid; double baseline, plateau, rise, width; } Curve;

typedef struct
{
    // description
    int address, battery, cfg_assay, fail_point, fail_code;
    uint64_t serial;
    char mfg[9];
    unsigned hw, revision;
    Curve ch[4];
    // state
    int status, assay, flags, points, total, counter;
    double started, point_seconds;
    int n_errors, error_read, last_error;
    struct { uint32_t time; uint16_t code, params; } errors[MAX_ERRORS];
    uint8_t nvm[NVM_SIZE], assay_mem[ASSAY_SIZE], heater_param[HEAT_CHANNELS][28];
    int heater_control[HEAT_CHANNELS], heater_set[HEAT_CHANNELS], heater_pwm[HEAT_CHANNELS];
    int ping, line, led;
} Device;

typedef struct { char serial[32]; int present, changed, n; Device dev[MAX_DEVICES]; } Cluster;

typedef struct Handle
{
    Cluster *cl;
    uint8_t req[MAX_REQUEST];
    int req_len, req_total;
    uint8_t *reply;
    int reply_len, reply_pos, reply_addr, reply_flags, pending;
} Handle;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Cluster clusters[MAX_CLUSTERS];
static int n_clusters, loaded;
static char loaded_path[4096];
static struct timespec loaded_mtime;

static double now(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

static void say(const Cluster *cl, const Device *d, const char *fmt, ...)
{
    va_list ap;
    va_start(ap, fmt);
    printf("[device] %s/%d ", cl->serial, d->address);
    vprintf(fmt, ap);
    printf("\n");
    fflush(stdout);
    va_end(ap);
}

// ---- the description file ----

static void description_path(char *path, size_t size)
{
    const char *env = getenv("TELVOMEX_DEVICES");
    Dl_info info;
    if (env && *env)
        snprintf(path, size, "%s", env);
    else if (dladdr((void *)description_path, &info) && info.dli_fname)
    {
        const char *slash = strrchr(info.dli_fname, '/');
        int dir = slash ? (int)(slash - info.dli_fname) : 1;
        snprintf(path, size, "%.*s/devices.txt", dir, slash ? info.dli_fname : ".");
    }
    else
        snprintf(path, size, "devices.txt");
}

static void init_device(Device *d)
{
    memset(d, 0, sizeof *d);
    for (int c = 0; c < 4; c++)
        d->ch[c] = (Curve){ 0, 1000, 1000, 0, 1 };
    d->fail_point = -1;
    d->battery = 100;
    d->status = AVAILABLE;
    d->led = 1;
    for (int h = 0; h < HEAT_CHANNELS; h++)
    {
        int32_t p[4] = { 1200, 40, 300, 500 }, off = 0, temp = 6500;
        uint16_t lim[2] = { 1000, 4095 };
        memcpy(d->heater_param[h], p, 16);
        memcpy(d->heater_param[h] + 16, lim, 4);
        memcpy(d->heater_param[h] + 20, &off, 4);
        memcpy(d->heater_param[h] + 24, &temp, 4);
        d->heater_set[h] = 6500;
    }
}

static int parse_assay(const char *s)
{
    return !strcmp(s, "injected") ? ASSAY_INJECTED : !strcmp(s, "out") ? ASSAY_OUT : ASSAY_READY;
}

// Reads the file into parsed[]; returns the number of clusters or -1.
static int parse(const char *path, Cluster *parsed)
{
    FILE *f = fopen(path, "r");
    char line[512], word[64], a[64], b[64], c[64];
    int n = 0, lineno = 0;
    if (!f)
        return -1;
    while (fgets(line, sizeof line, f))
    {
        Cluster *cl = n ? &parsed[n - 1] : NULL;
        Device *d = cl && cl->n ? &cl->dev[cl->n - 1] : NULL;
        char *hash = strchr(line, '#');
        int ok = 1, k;
        double v[4];
        lineno++;
        if (hash)
            *hash = 0;
        if (sscanf(line, "%63s", word) != 1)
            continue;
        if (!strcmp(word, "cluster") && n < MAX_CLUSTERS)
        {
            cl = &parsed[n++];
            memset(cl, 0, sizeof *cl);
            sscanf(line, "%*s %31s", cl->serial); // no serial: a device without a serial number string
        }
        else if (!strcmp(word, "device") && cl && cl->n < MAX_DEVICES)
        {
            d = &cl->dev[cl->n++];
            init_device(d);
            ok = sscanf(line, "%*s %d %63s %8s %63s %u %d %63s", &d->address, a, d->mfg, b, &d->revision, &d->battery, c) == 7;
            d->serial = strtoull(a, NULL, 16);
            d->hw = (unsigned)strtoul(b, NULL, 16);
            d->assay = d->cfg_assay = parse_assay(c);
            cl->n -= !ok;
        }
        else if (!strcmp(word, "ch") && d)
        {
            ok = sscanf(line, "%*s %d %63s %lf %lf %lf %lf", &k, a, &v[0], &v[1], &v[2], &v[3]) >= 3 && k >= 0 && k < 4;
            if (ok && !strcmp(a, "flat"))
                d->ch[k] = (Curve){ 0, v[0], v[0], 0, 1 };
            else if (ok && !strcmp(a, "sigmoid"))
                d->ch[k] = (Curve){ 1, v[0], v[1], v[2], v[3] > 0 ? v[3] : 1 };
            else
                ok = 0;
        }
        else if (!strcmp(word, "fail") && d)
            ok = sscanf(line, "%*s %d %d", &d->fail_point, &d->fail_code) == 2;
        else
            ok = 0;
        if (!ok)
            fprintf(stderr, "[device] %s:%d: not understood: %s", path, lineno, line);
    }
    fclose(f);
    return n;
}

static int same_devices(const Cluster *a, const Cluster *b)
{
    if (a->n != b->n)
        return 0;
    for (int i = 0; i < a->n; i++)
        if (a->dev[i].address != b->dev[i].address || a->dev[i].serial != b->dev[i].serial)
            return 0;
    return 1;
}

// Merges a freshly parsed description into the live clusters: devices keep their state by serial.
static void merge(Cluster *parsed, int n)
{
    for (int i = 0; i < n_clusters; i++)
        clusters[i].present = 0;
    for (int p = 0; p < n; p++)
    {
        Cluster *cl = NULL, *np = &parsed[p];
        for (int i = 0; i < n_clusters && !cl; i++)
            if (!strcmp(clusters[i].serial, np->serial))
                cl = &clusters[i];
        if (!cl && n_clusters < MAX_CLUSTERS)
        {
            cl = &clusters[n_clusters++];
            *cl = *np;
        }
        else if (cl)
        {
            for (int k = 0; k < np->n; k++)
                for (int j = 0; j < cl->n; j++)
                    if (cl->dev[j].serial == np->dev[k].serial)
                    {
                        Device fresh = np->dev[k], *old = &cl->dev[j];
                        np->dev[k] = *old; // the state, then the description fields (those before status)
                        memcpy(&np->dev[k], &fresh, offsetof(Device, status));
                        np->dev[k].assay = fresh.cfg_assay != old->cfg_assay ? fresh.cfg_assay : old->assay;
                    }
            np->changed = cl->changed || !cl->present || !same_devices(cl, np);
            for (int k = 0; k < np->n && np->changed; k++)
                np->dev[k].flags |= FLAG_CLUSTER_CHANGED;
            *cl = *np;
        }
        if (cl)
            cl->present = 1;
    }
}

// Loads or reloads the description when its name or its modification time changed. Caller holds lock.
static void refresh(void)
{
    static Cluster parsed[MAX_CLUSTERS];
    char path[4096];
    struct stat st;
    int n;
    description_path(path, sizeof path);
    if (stat(path, &st) != 0)
    {
        if (!loaded)
            fprintf(stderr, "[device] no description file %s: no clusters\n", path);
        loaded = 1;
        return;
    }
    if (loaded && !strcmp(path, loaded_path) && st.st_mtim.tv_sec == loaded_mtime.tv_sec && st.st_mtim.tv_nsec == loaded_mtime.tv_nsec)
        return;
    n = parse(path, parsed);
    if (n < 0)
        return;
    merge(parsed, n);
    snprintf(loaded_path, sizeof loaded_path, "%s", path);
    loaded_mtime = st.st_mtim;
    loaded = 1;
}

static void ensure_loaded(void)
{
    if (!loaded)
        refresh();
}

static Cluster *find_cluster(const uint16_t *serial)
{
    for (int i = 0; i < n_clusters; i++)
    {
        Cluster *cl = &clusters[i];
        int k = 0;
        if (!cl->present)
            continue;
        if (!serial)
            return cl;
        while (cl->serial[k] && serial[k] == (uint8_t)cl->serial[k])
            k++;
        if (!cl->serial[k] && !serial[k])
            return cl;
    }
    return NULL;
}

// ---- the simulated measurement ----

static uint64_t mix(uint64_t x)
{
    x += 0x9E3779B97F4A7C15ull;
    x = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9ull;
    x = (x ^ (x >> 27)) * 0x94D049BB133111EBull;
    return x ^ (x >> 31);
}

static uint16_t measure(const Device *d, int point, int c)
{
    const Curve *cv = &d->ch[c];
    double v = cv->baseline;
    if (cv->sigmoid)
        v += (cv->plateau - cv->baseline) / (1 + exp(-(point - cv->rise) / cv->width));
    v += (int)(mix(d->serial ^ ((uint64_t)c << 56) ^ (uint64_t)point) % (2 * NOISE + 1)) - NOISE;
    return v < 0 ? 0 : v > 65535 ? 65535 : (uint16_t)v;
}

static void add_error(Device *d, int code, int params)
{
    if (d->n_errors < MAX_ERRORS)
    {
        d->errors[d->n_errors].time = (uint32_t)time(NULL);
        d->errors[d->n_errors].code = (uint16_t)code;
        d->errors[d->n_errors].params = (uint16_t)params;
        d->n_errors++;
    }
    d->last_error = code;
}

// Brings a running test up to the real time: one point every point_seconds.
static void advance(Cluster *cl, Device *d)
{
    int n;
    if (d->status != IN_PROGRESS)
        return;
    n = d->point_seconds > 0 ? (int)((now() - d->started) / d->point_seconds) : d->total;
    if (d->fail_point >= 0 && d->fail_point < d->total && n >= d->fail_point)
    {
        d->points = d->fail_point;
        d->status = ERROR;
        add_error(d, d->fail_code, d->points);
        say(cl, d, "error %d at point %d", d->fail_code, d->points);
    }
    else if (n >= d->total)
    {
        d->points = d->total;
        d->status = FINISHED;
        say(cl, d, "finished, %d points", d->points);
    }
    else
        d->points = n;
}

// ---- the protocol ----

typedef struct { uint8_t *b; int n; } Out;

static void put8(Out *o, int v) { if (o->n < MAX_REPLY) o->b[o->n++] = (uint8_t)v; }
static void put16(Out *o, int v) { put8(o, v); put8(o, v >> 8); }
static void put32(Out *o, uint32_t v) { put16(o, (int)(v & 0xFFFF)); put16(o, (int)(v >> 16)); }
static int get16(const uint8_t *p) { return p[0] | p[1] << 8; }

static void put_status(Out *o, Device *d)
{
    put8(o, d->status);
    put8(o, d->assay);
    put16(o, d->points * SECONDS_PER_POINT);
    put16(o, d->total ? d->points * 1000 / d->total : d->status == FINISHED ? 1000 : 0);
    put16(o, d->status == IN_PROGRESS ? 650 : 250);
    put16(o, d->points);
    put16(o, d->flags);
    put8(o, d->battery);
    put16(o, d->last_error);
    put16(o, d->n_errors);
    put16(o, 0);
    put16(o, 0);
}

static void put_points(Out *o, Device *d, const uint8_t *q, int from, int cnt)
{
    int n;
    if (from > d->points)
        from = d->points;
    n = d->points - from;
    if (n > cnt)
        n = cnt;
    if (n > (MAX_REPLY - 7) / 8)
        n = (MAX_REPLY - 7) / 8;
    put8(o, q[1]);
    put8(o, q[2]);
    put16(o, n);
    put16(o, from);
    for (int i = from; i < from + n; i++)
        for (int c = 0; c < 4; c++)
            put16(o, measure(d, i, c));
}

// Answers one request; returns 0 or a device error byte.
static int answer(Cluster *cl, int addr, const uint8_t *q, int len, Out *o)
{
    int cmd = q[0], from, cnt;
    Device *d = NULL;
    for (int i = 0; i < cl->n; i++)
    {
        advance(cl, &cl->dev[i]);
        if (cl->dev[i].address == addr)
            d = &cl->dev[i];
    }
    put8(o, cmd);
    switch (cmd)
    {
    case ENUMERATE:
        put8(o, cl->n);
        for (int i = 0; i < cl->n; i++)
        {
            put8(o, cl->dev[i].address);
            for (int s = 56; s >= 0; s -= 8)
                put8(o, (int)(cl->dev[i].serial >> s));
            cl->dev[i].flags &= ~FLAG_CLUSTER_CHANGED;
        }
        cl->changed = 0;
        return 0;
    case GET_DEVICE_STATUS_BUFFERED:
        for (int i = 0; i < cl->n; i++)
        {
            put8(o, 22);
            put8(o, cl->dev[i].address);
            put_status(o, &cl->dev[i]);
        }
        return 0;
    }
    if (!d)
        return WRONG_ADDRESS;
    if (cl->changed && cmd != GET_DEVICE_STATUS)
        return CLUSTER_CHANGED;
    switch (cmd)
    {
    case GET_DEVICE_INFO:
        put16(o, 0x0103);
        put16(o, d->hw);
        put16(o, 0x0200);
        put8(o, 5);
        put8(o, 23);
        for (int s = 56; s >= 0; s -= 8)
            put8(o, (int)(d->serial >> s));
        put32(o, d->revision);
        put16(o, MAX_REQUEST);
        put8(o, 4);
        put8(o, HEAT_CHANNELS);
        put8(o, 0);
        for (int i = 0; i < 8; i++)
            put8(o, d->mfg[i]);
        return 0;
    case GET_DEVICE_STATUS:
        put_status(o, d);
        return 0;
    case GET_PD_DATA:
        if (q[1] == 1)
            put_points(o, d, q, get16(q + 3), get16(q + 5));
        else if (q[1] == 2)
        {
            from = d->counter;
            put_points(o, d, q, from, get16(q + 3));
            d->counter = from + get16(o->b + 3);
        }
        else if (q[1] == 3)
        {
            d->counter = get16(q + 3) < d->points ? get16(q + 3) : d->points;
            put8(o, 3);
            put8(o, q[2]);
            put16(o, d->counter);
        }
        else
            return COMMAND_SPECIFIC;
        return 0;
    case SET_TEST_STATE:
        if (q[1] == 1)
        {
            const char *env = getenv("TELVOMEX_POINT_SECONDS");
            d->point_seconds = env && *env ? atof(env) : SECONDS_PER_POINT;
            d->total = get16(q + 2) / SECONDS_PER_POINT;
            d->points = d->counter = 0;
            d->flags &= ~FLAG_USER_INTERRUPTED;
            d->status = IN_PROGRESS;
            d->started = now();
            say(cl, d, "started, %d s = %d points, one every %g s", get16(q + 2), d->total, d->point_seconds);
            advance(cl, d);
        }
        else if (q[1] == 2)
        {
            if (d->status == IN_PROGRESS)
            {
                d->status = FINISHED;
                d->flags |= FLAG_USER_INTERRUPTED;
            }
            say(cl, d, "stopped at point %d", d->points);
        }
        else
            return COMMAND_SPECIFIC;
        put8(o, q[1]);
        return 0;
    case GET_ASSAY_INFO:
    case GET_NVM_DATA:
    {
        uint8_t *mem = cmd == GET_NVM_DATA ? d->nvm : d->assay_mem;
        int size = cmd == GET_NVM_DATA ? NVM_SIZE : ASSAY_SIZE, at = cmd == GET_NVM_DATA ? 2 : 1;
        if (cmd == GET_NVM_DATA && q[1] != 0)
            return COMMAND_SPECIFIC;
        from = get16(q + at);
        cnt = get16(q + at + 2);
        if (from > size)
            from = size;
        if (cnt > size - from)
            cnt = size - from;
        put16(o, cnt);
        for (int i = 0; i < cnt; i++)
            put8(o, mem[from + i]);
        return 0;
    }
    case WRITE_ASSAY:
    case SET_NVM_DATA:
    {
        uint8_t *mem = cmd == SET_NVM_DATA ? d->nvm : d->assay_mem;
        int size = cmd == SET_NVM_DATA ? NVM_SIZE : ASSAY_SIZE, at = cmd == SET_NVM_DATA ? 2 : 1;
        if (cmd == SET_NVM_DATA && q[1] != 0)
            return COMMAND_SPECIFIC;
        from = get16(q + at);
        cnt = get16(q + at + 2);
        if (from + cnt > size || at + 4 + cnt > len)
            return COMMAND_SPECIFIC;
        memcpy(mem + from, q + at + 4, cnt);
        put16(o, cnt);
        if (cmd == SET_NVM_DATA)
            say(cl, d, "nvm written, %d bytes at %d", cnt, from);
        return 0;
    }
    case SET_ASSAY_STATUS:
        if (q[1] > ASSAY_OUT)
            return COMMAND_SPECIFIC;
        d->assay = q[1];
        if (d->assay == ASSAY_READY && (d->status == AVAILABLE || d->status == FINISHED))
            d->status = READY;
        put8(o, q[1]);
        say(cl, d, "assay status %d", q[1]);
        return 0;
    case GET_INCLINATION:
        put16(o, 12);
        put16(o, -7);
        put32(o, 21);
        put32(o, (uint32_t)-12);
        put32(o, 1000);
        return 0;
    case GET_POWER_INFO:
        put8(o, q[1]);
        put8(o, 0);
        put16(o, 3500 + d->battery * 7);
        put16(o, -150);
        put16(o, 27);
        put16(o, 20 * d->battery);
        put16(o, 2000);
        put16(o, 120);
        put8(o, 98);
        return 0;
    case GET_ERRORS:
        if (q[1] == 0)
        {
            cnt = get16(q + 2);
            if (cnt > d->n_errors - d->error_read)
                cnt = d->n_errors - d->error_read;
            put16(o, cnt);
            for (int i = d->error_read; i < d->error_read + cnt; i++)
            {
                put32(o, d->errors[i].time);
                put16(o, d->errors[i].code);
                put16(o, d->errors[i].params);
            }
            d->error_read += cnt;
        }
        else if (q[1] == 2)
        {
            d->error_read = get16(q + 2) < d->n_errors ? get16(q + 2) : d->n_errors;
            put8(o, 2);
        }
        else
            return COMMAND_SPECIFIC;
        return 0;
    case ERROR_RESET:
        d->n_errors = d->error_read = d->last_error = 0;
        if (d->status == ERROR)
            d->status = AVAILABLE;
        return 0;
    case SET_DISPLAYED_DATA:
        if (q[1] == 0)
        {
            d->ping = q[2];
            say(cl, d, "ping %d s", d->ping);
        }
        else if (q[1] == 1)
            d->line = get16(q + 2);
        else if (q[1] == 2)
            say(cl, d, "sound volume %d duration %d", q[2], q[3]);
        else
            return COMMAND_SPECIFIC;
        put8(o, q[1]);
        return 0;
    case CONFIRM:
        if (q[1] > 2)
            return COMMAND_SPECIFIC;
        if (d->status == WARNING && q[1] < 2)
        {
            d->status = q[1] == 0 ? IN_PROGRESS : FINISHED;
            d->flags |= q[1] == 1 ? FLAG_USER_INTERRUPTED : 0;
        }
        put8(o, q[1]);
        put16(o, 0);
        return 0;
    case GET_HEATER_DATA:
    case GET_HEATER_PARAM:
    case SET_HEATER_PARAM:
    case HEAT_CONTROL:
        if (q[1] >= HEAT_CHANNELS)
            return COMMAND_SPECIFIC;
        put8(o, q[1]);
        if (cmd == GET_HEATER_DATA)
        {
            int on = d->status == IN_PROGRESS || d->heater_control[q[1]];
            put16(o, on ? d->heater_set[q[1]] : 2500);
            put16(o, d->heater_set[q[1]]);
            put16(o, on ? (d->heater_pwm[q[1]] ? d->heater_pwm[q[1]] : 1800) : 0);
            put16(o, on ? 2210 : 3105);
            put8(o, d->heater_control[q[1]]);
        }
        else if (cmd == GET_HEATER_PARAM)
            for (int i = 0; i < 28; i++)
                put8(o, d->heater_param[q[1]][i]);
        else if (cmd == SET_HEATER_PARAM)
            memcpy(d->heater_param[q[1]], q + 2, 28);
        else
        {
            d->heater_control[q[1]] = q[2];
            d->heater_set[q[1]] = (int16_t)get16(q + 3);
            d->heater_pwm[q[1]] = get16(q + 5);
        }
        return 0;
    case GET_RAW_DETECTOR_DATA:
        put8(o, q[1]);
        for (int c = 0; c < 4; c++)
            put32(o, d->led ? measure(d, d->points, c) : 40);
        return 0;
    case DETECTOR_CONTROL:
        d->led = q[2] != 0;
        put8(o, q[1]);
        return 0;
    }
    return UNKNOWN_COMMAND;
}

// Takes one 64-byte request packet; when the request is whole, queues its reply.
static int take_packet(Handle *h, const uint8_t *p)
{
    int offset = get16(p), total = get16(p + 2), cnt = p[4], err;
    Out o;
    refresh(); // a changed description applies at the next request, as a plugged or pulled cable does
    if (!h->cl->present)
        return -1;
    if (cnt > PACKET_DATA || total == 0 || total > MAX_REQUEST || offset + cnt > total)
        err = INVALID_HEADER;
    else if (offset != (offset == 0 ? 0 : h->req_len) || (offset && total != h->req_total))
        err = INVALID_PACKET_SEQUENCE;
    else
    {
        if (offset == 0)
        {
            memset(h->req, 0, sizeof h->req);
            h->req_total = total;
        }
        memcpy(h->req + offset, p + HEADER, cnt);
        h->req_len = offset + cnt;
        if (h->req_len < total)
            return 0;
        err = -1;
    }
    free(h->reply);
    h->reply = malloc(MAX_REPLY);
    o.b = h->reply;
    o.n = 0;
    if (err < 0)
        err = answer(h->cl, p[6], h->req, h->req_len, &o);
    if (err)
    {
        o.n = 0;
        put8(&o, err);
        put8(&o, h->req[0]);
        put8(&o, err);
    }
    h->req_len = 0;
    h->reply_len = o.n;
    h->reply_pos = 0;
    h->reply_addr = p[6];
    h->reply_flags = err ? 0x80 : 0;
    h->pending = 1;
    return 0;
}

// Gives the next reply packet; 0 if none is waiting.
static int give_packet(Handle *h, uint8_t *p)
{
    int cnt;
    if (!h->pending)
        return 0;
    cnt = h->reply_len - h->reply_pos < PACKET_DATA ? h->reply_len - h->reply_pos : PACKET_DATA;
    memset(p, 0, PACKET);
    p[0] = (uint8_t)h->reply_pos;
    p[1] = (uint8_t)(h->reply_pos >> 8);
    p[2] = (uint8_t)h->reply_len;
    p[3] = (uint8_t)(h->reply_len >> 8);
    p[4] = (uint8_t)cnt;
    p[5] = (uint8_t)h->reply_flags;
    p[6] = (uint8_t)h->reply_addr;
    memcpy(p + HEADER, h->reply + h->reply_pos, cnt);
    h->reply_pos += cnt;
    h->pending = h->reply_pos < h->reply_len;
    return PACKET;
}

static Handle *open_handle(Cluster *cl)
{
    Handle *h = calloc(1, sizeof *h);
    h->cl = cl;
    return h;
}

static void close_handle(Handle *h)
{
    if (h)
        free(h->reply);
    free(h);
}

// Reads a reply packet, waiting up to ms milliseconds when none is there (no reply will come then).
static int read_packet(Handle *h, uint8_t *p, int ms)
{
    int n;
    pthread_mutex_lock(&lock);
    n = h->cl->present ? give_packet(h, p) : -1;
    pthread_mutex_unlock(&lock);
    if (n == 0)
        usleep((useconds_t)(ms < 0 ? 1000 : ms) * 1000);
    return n;
}

// ---- hidapi ----

struct hid_device_info
{
    char *path;
    unsigned short vendor_id;
    unsigned short product_id;
    wchar_t *serial_number; // 16-bit code units (UTF-16, as on Windows), NUL-terminated
    unsigned short release_number;
    wchar_t *manufacturer_string;
    wchar_t *product_string;
    unsigned short usage_page;
    unsigned short usage;
    int interface_number;
    struct hid_device_info *next;
};

typedef struct Handle hid_device;

static wchar_t *utf16(const char *s)
{
    size_t n = strlen(s);
    uint16_t *w = calloc(n + 4, sizeof *w);
    for (size_t i = 0; i < n; i++)
        w[i] = (uint8_t)s[i];
    return (wchar_t *)w;
}

int hid_init(void)
{
    pthread_mutex_lock(&lock);
    refresh();
    pthread_mutex_unlock(&lock);
    return 0;
}

int hid_exit(void)
{
    return 0;
}

struct hid_device_info *hid_enumerate(unsigned short vendor_id, unsigned short product_id)
{
    struct hid_device_info *first = NULL, **tail = &first;
    if ((vendor_id && vendor_id != VID) || (product_id && product_id != PID))
        return NULL;
    pthread_mutex_lock(&lock);
    refresh();
    for (int i = 0; i < n_clusters; i++)
    {
        struct hid_device_info *info;
        if (!clusters[i].present)
            continue;
        info = calloc(1, sizeof *info);
        info->path = malloc(48);
        snprintf(info->path, 48, "telvomex:%.31s", clusters[i].serial);
        info->vendor_id = VID;
        info->product_id = PID;
        info->serial_number = utf16(clusters[i].serial);
        info->release_number = 0x0100;
        info->manufacturer_string = utf16("BriraVel");
        info->product_string = utf16("TelvoMex cluster");
        info->usage_page = 0xFF00;
        info->usage = 1;
        *tail = info;
        tail = &info->next;
    }
    pthread_mutex_unlock(&lock);
    return first;
}

void hid_free_enumeration(struct hid_device_info *devs)
{
    while (devs)
    {
        struct hid_device_info *next = devs->next;
        free(devs->path);
        free(devs->serial_number);
        free(devs->manufacturer_string);
        free(devs->product_string);
        free(devs);
        devs = next;
    }
}

hid_device *hid_open(unsigned short vendor_id, unsigned short product_id, const wchar_t *serial_number)
{
    Cluster *cl;
    if (vendor_id != VID || product_id != PID)
        return NULL;
    pthread_mutex_lock(&lock);
    ensure_loaded();
    cl = find_cluster((const uint16_t *)serial_number);
    pthread_mutex_unlock(&lock);
    return cl ? open_handle(cl) : NULL;
}

void hid_close(hid_device *dev)
{
    close_handle(dev);
}

int hid_write(hid_device *dev, const unsigned char *data, size_t length)
{
    uint8_t p[PACKET] = { 0 };
    int r;
    if (!dev || !data || length < 1 + HEADER)
        return -1;
    memcpy(p, data + 1, length - 1 < PACKET ? length - 1 : PACKET);
    pthread_mutex_lock(&lock);
    r = take_packet(dev, p);
    pthread_mutex_unlock(&lock);
    return r < 0 ? -1 : (int)(length < 1 + PACKET ? length : 1 + PACKET);
}

int hid_read_timeout(hid_device *dev, unsigned char *data, size_t length, int milliseconds)
{
    uint8_t p[PACKET];
    int n;
    if (!dev || !data)
        return -1;
    n = read_packet(dev, p, milliseconds);
    if (n <= 0)
        return n;
    n = length < PACKET ? (int)length : PACKET;
    memcpy(data, p, n);
    return n;
}

// ---- libusb-1.0 ----

typedef struct libusb_context libusb_context;
typedef Cluster libusb_device;
typedef struct Handle libusb_device_handle;

struct libusb_device_descriptor
{
    uint8_t bLength;
    uint8_t bDescriptorType;
    uint16_t bcdUSB;
    uint8_t bDeviceClass;
    uint8_t bDeviceSubClass;
    uint8_t bDeviceProtocol;
    uint8_t bMaxPacketSize0;
    uint16_t idVendor;
    uint16_t idProduct;
    uint16_t bcdDevice;
    uint8_t iManufacturer;
    uint8_t iProduct;
    uint8_t iSerialNumber;
    uint8_t bNumConfigurations;
};

enum { LIBUSB_ERROR_IO = -1, LIBUSB_ERROR_INVALID_PARAM = -2, LIBUSB_ERROR_NO_DEVICE = -4, LIBUSB_ERROR_TIMEOUT = -7 };

int libusb_init(libusb_context **ctx)
{
    static int context;
    if (ctx)
        *ctx = (libusb_context *)&context;
    pthread_mutex_lock(&lock);
    refresh();
    pthread_mutex_unlock(&lock);
    return 0;
}

void libusb_exit(libusb_context *ctx)
{
    (void)ctx;
}

ssize_t libusb_get_device_list(libusb_context *ctx, libusb_device ***list)
{
    int n = 0;
    (void)ctx;
    pthread_mutex_lock(&lock);
    refresh();
    *list = calloc(n_clusters + 1, sizeof **list);
    for (int i = 0; i < n_clusters; i++)
        if (clusters[i].present)
            (*list)[n++] = &clusters[i];
    pthread_mutex_unlock(&lock);
    return n;
}

void libusb_free_device_list(libusb_device **list, int unref_devices)
{
    (void)unref_devices;
    free(list);
}

int libusb_get_device_descriptor(libusb_device *dev, struct libusb_device_descriptor *desc)
{
    if (!dev || !desc)
        return LIBUSB_ERROR_INVALID_PARAM;
    *desc = (struct libusb_device_descriptor){ 18, 1, 0x0200, 0, 0, 0, 64, VID, PID, 0x0100, 1, 2, 3, 1 };
    return 0;
}

int libusb_open(libusb_device *dev, libusb_device_handle **dev_handle)
{
    if (!dev || !dev_handle)
        return LIBUSB_ERROR_INVALID_PARAM;
    *dev_handle = open_handle(dev);
    return 0;
}

void libusb_close(libusb_device_handle *dev_handle)
{
    close_handle(dev_handle);
}

int libusb_claim_interface(libusb_device_handle *dev_handle, int interface_number)
{
    return dev_handle && interface_number == 0 ? 0 : LIBUSB_ERROR_INVALID_PARAM;
}

int libusb_release_interface(libusb_device_handle *dev_handle, int interface_number)
{
    return dev_handle && interface_number == 0 ? 0 : LIBUSB_ERROR_INVALID_PARAM;
}

// Returns the string's length, as libusb does, but writes it after 16 blanks: Mono copies a returned string
// only into the last chunk of a StringBuilder (TransacterLibusb's, of Length 510, has a first chunk of 16
// characters that stays NUL), and TransacterLibusb keeps the last <returned> characters, as a correct
// marshaller gives them too.
int libusb_get_string_descriptor_ascii(libusb_device_handle *dev_handle, uint8_t desc_index, unsigned char *data, int length)
{
    enum { PAD = 16 };
    const char *s = desc_index == 1 ? "BriraVel" : desc_index == 2 ? "TelvoMex cluster" : desc_index == 3 && dev_handle && dev_handle->cl->serial[0] ? dev_handle->cl->serial : NULL;
    int n, pad;
    if (!s || !data || length < 1)
        return LIBUSB_ERROR_INVALID_PARAM;
    n = (int)strlen(s) < length - 1 ? (int)strlen(s) : length - 1;
    pad = length - 1 - n < PAD ? length - 1 - n : PAD;
    memset(data, ' ', pad);
    memcpy(data + pad, s, n);
    data[pad + n] = 0;
    return n;
}

int libusb_bulk_transfer(libusb_device_handle *dev_handle, unsigned char endpoint, unsigned char *data, int length, int *actual_length, unsigned int timeout)
{
    uint8_t p[PACKET] = { 0 };
    int n;
    if (actual_length)
        *actual_length = 0;
    if (!dev_handle || !data || length < 0)
        return LIBUSB_ERROR_INVALID_PARAM;
    if (endpoint == 0x01)
    {
        memcpy(p, data, length < PACKET ? length : PACKET);
        pthread_mutex_lock(&lock);
        n = take_packet(dev_handle, p);
        pthread_mutex_unlock(&lock);
        if (n < 0)
            return LIBUSB_ERROR_NO_DEVICE;
        if (actual_length)
            *actual_length = length;
        return 0;
    }
    if (endpoint != 0x81)
        return LIBUSB_ERROR_INVALID_PARAM;
    n = read_packet(dev_handle, p, (int)timeout);
    if (n < 0)
        return LIBUSB_ERROR_NO_DEVICE;
    if (n == 0)
        return LIBUSB_ERROR_TIMEOUT;
    n = length < PACKET ? length : PACKET;
    memcpy(data, p, n);
    if (actual_length)
        *actual_length = n;
    return 0;
}
