/*
 * Stand-in for the USB phone box's vendor library qnviccub.dll. No device is here: this library
 * only plays one. What the box would report comes from the user:
 *   QNV_EVENTS  a file or FIFO read while the device is open; each line is
 *               "<sdk channel> <event type> [result] [text]" or "sleep <ms>".
 *   QNV_PCM     16-bit mono 8 kHz PCM delivered first by every buffer capture, then silence.
 *   QNV_CHANNELS the number of channels (2 when unset).
 * Built into libqnviccub.so, which Mono loads for DllImport("qnviccub.dll").
 */
#include <errno.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define MAX_CHANNELS 64

typedef int (*event_callback)(short channel, int user, int type, int handle, int result, int param, void *data, void *data_ex);
typedef int (*record_callback)(short channel, unsigned int user, void *data, int size);

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int opened;
static int reader_started;
static event_callback events[MAX_CHANNELS];
static int event_users[MAX_CHANNELS];

struct capture {
    int running;
    unsigned long generation;
    record_callback callback;
    unsigned int user;
    int samples;
};
static struct capture captures[MAX_CHANNELS];

static int channel_count(void)
{
    const char *value = getenv("QNV_CHANNELS");
    int count = value ? atoi(value) : 2;
    return count > 0 && count <= MAX_CHANNELS ? count : 2;
}

static void sleep_ms(long ms)
{
    struct timespec span = { ms / 1000, (ms % 1000) * 1000000L };
    nanosleep(&span, NULL);
}

struct event {
    int channel, type, result;
    char text[600];
};

/* Waits up to five seconds for the device to be open with a callback on that channel. */
static void *dispatch(void *arg)
{
    struct event *ev = arg;
    int channel = ev->channel, type = ev->type, result = ev->result;
    char data[600];
    memcpy(data, ev->text, sizeof data);
    for (int waited = 0; waited < 5000; waited += 50) {
        pthread_mutex_lock(&lock);
        event_callback callback = opened && channel >= 0 && channel < MAX_CHANNELS ? events[channel] : NULL;
        int user = callback ? event_users[channel] : 0;
        pthread_mutex_unlock(&lock);
        if (callback) {
            callback((short)channel, user, type, 0, result, (int)strlen(data), data, NULL);
            return NULL;
        }
        sleep_ms(50);
    }
    fprintf(stderr, "qnviccub stand-in: no callback on channel %d, event %d dropped\n", channel, type);
    return NULL;
}

static void *read_events(void *path_arg)
{
    const char *path = path_arg;
    struct stat info;
    int fifo = stat(path, &info) == 0 && S_ISFIFO(info.st_mode);
    do {
        FILE *file = fopen(path, "r");
        if (!file && errno == EINTR)
            continue;
        if (!file) {
            perror(path);
            return NULL;
        }
        char line[1024];
        for (;;) {
            if (!fgets(line, sizeof line, file)) {
                if (ferror(file) && errno == EINTR) { /* Mono's signals interrupt the read */
                    clearerr(file);
                    continue;
                }
                break;
            }
            int channel, type, result = 0, used = 0;
            long ms;
            line[strcspn(line, "\r\n")] = 0;
            if (sscanf(line, "sleep %ld", &ms) == 1) {
                sleep_ms(ms);
            } else if (sscanf(line, "%d %d %n", &channel, &type, &used) >= 2) {
                const char *rest = line + used;
                int more = 0;
                if (sscanf(rest, "%d %n", &result, &more) >= 1)
                    rest += more;
                /* Each event is delivered from a short-lived thread, so the reader thread never
                   becomes the runtime's and does not hold the process open at exit. */
                struct event ev = { channel, type, result, { 0 } };
                strncpy(ev.text, rest, sizeof ev.text - 1);
                pthread_t thread;
                if (pthread_create(&thread, NULL, dispatch, &ev) == 0)
                    pthread_join(thread, NULL);
            }
        }
        fclose(file);
    } while (fifo);
    return NULL;
}

struct capture_run {
    int channel;
    unsigned long generation;
};

/* Delivers QNV_PCM, then silence, in chunks of (samples x 2) bytes at the pace of real time. */
static void *run_capture(void *arg)
{
    struct capture_run run = *(struct capture_run *)arg;
    free(arg);
    const char *pcm_path = getenv("QNV_PCM");
    FILE *pcm = pcm_path ? fopen(pcm_path, "rb") : NULL;
    char chunk[3200];
    struct timespec next;
    clock_gettime(CLOCK_MONOTONIC, &next);
    for (;;) {
        pthread_mutex_lock(&lock);
        struct capture state = captures[run.channel];
        pthread_mutex_unlock(&lock);
        if (!state.running || state.generation != run.generation)
            break;
        int size = state.samples * 2;
        memset(chunk, 0, sizeof chunk);
        if (pcm && fread(chunk, 1, size, pcm) < (size_t)size) {
            fclose(pcm);
            pcm = NULL;
        }
        state.callback((short)run.channel, state.user, chunk, size);
        next.tv_nsec += state.samples * 125000L; /* 8000 samples a second */
        while (next.tv_nsec >= 1000000000L) {
            next.tv_nsec -= 1000000000L;
            next.tv_sec++;
        }
        clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &next, NULL);
    }
    if (pcm)
        fclose(pcm);
    return NULL;
}

unsigned int QNV_OpenDevice(unsigned int type, unsigned int value, const char *text)
{
    pthread_mutex_lock(&lock);
    opened = 1;
    const char *path = getenv("QNV_EVENTS");
    if (path && !reader_started) {
        pthread_t thread;
        reader_started = pthread_create(&thread, NULL, read_events, (void *)path) == 0;
        if (reader_started)
            pthread_detach(thread);
    }
    pthread_mutex_unlock(&lock);
    return 1;
}

int QNV_CloseDevice(unsigned int type, unsigned int value)
{
    pthread_mutex_lock(&lock);
    opened = 0;
    memset(events, 0, sizeof events);
    memset(event_users, 0, sizeof event_users);
    for (int i = 0; i < MAX_CHANNELS; i++)
        captures[i].running = 0;
    pthread_mutex_unlock(&lock);
    return 1;
}

int QNV_DevInfo(int channel, unsigned int type)
{
    return type == 7 ? channel_count() : 0;
}

int QNV_Event(short channel, unsigned int type, int user, void *callback, char *buffer, int size)
{
    if (type != 32)
        return 0;
    if (channel < 0 || channel >= channel_count())
        return -1;
    pthread_mutex_lock(&lock);
    events[channel] = (event_callback)callback;
    event_users[channel] = user;
    pthread_mutex_unlock(&lock);
    return 1;
}

int QNV_RecordBuf(short channel, unsigned int type, int user, int value, void *callback)
{
    if (channel < 0 || channel >= channel_count())
        return -1;
    int answer = 1;
    pthread_mutex_lock(&lock);
    struct capture *capture = &captures[channel];
    if (type == 4) {
        if (!opened || !callback) {
            answer = -1;
        } else {
            capture->running = 1;
            capture->generation++;
            capture->callback = (record_callback)callback;
            capture->user = (unsigned int)user;
            capture->samples = 160;
            struct capture_run *run = malloc(sizeof *run);
            run->channel = channel;
            run->generation = capture->generation;
            pthread_t thread;
            if (pthread_create(&thread, NULL, run_capture, run) == 0)
                pthread_detach(thread);
        }
    } else if (type == 7) {
        if (value <= 0 || value > 1600)
            answer = -1;
        else
            capture->samples = value;
    } else if (type == 5) {
        capture->running = 0;
    } else {
        answer = 0;
    }
    pthread_mutex_unlock(&lock);
    return answer;
}
