/*
 * Stand-in for the native converter library Convertor.dll, which can't be had.
 * It exports the three functions that OneConvertTask.cs imports, with the layout of _MEDIAINFO
 * and _CONVERTCONTEXT in PwConverterUI.cs, and hands the work to ffmpeg and ffprobe on PATH.
 * Durations are in microseconds. README.md gives the commands that build it.
 */
#define _GNU_SOURCE
#include <stdatomic.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#ifdef _WIN32
#include <windows.h>
#include <fcntl.h>
#include <io.h>
#define EXPORT __declspec(dllexport) __stdcall
#define CALLBACK_CONVENTION __cdecl
#define THREAD_FUNCTION DWORD WINAPI
typedef HANDLE thread_t;
#else
#include <fcntl.h>
#include <pthread.h>
#include <signal.h>
#include <spawn.h>
#include <sys/wait.h>
#include <unistd.h>
#define EXPORT __attribute__((visibility("default")))
#define CALLBACK_CONVENTION
#define THREAD_FUNCTION void *
typedef pthread_t thread_t;
extern char **environ;
#endif

typedef struct
{
    uint16_t Filename[260];
    uint16_t cFormat[32];
    int64_t Filesize;
    int64_t Duration;
    uint16_t vFormat[32];
    int32_t vBitrate;
    float vFramerate;
    int32_t vWidth;
    int32_t vHeight;
    float vScale;
    uint16_t aFormat[32];
    int32_t aBitrate;
    int32_t aSamplerate;
    int32_t aChannels;
    int32_t aVolume;
    int32_t aTracks;
    int32_t EncryptionType;
    uint8_t EncryptionKey[34];
} MEDIAINFO;

typedef struct
{
    MEDIAINFO Src;
    MEDIAINFO Des;
} CONVERTCONTEXT;

typedef int (CALLBACK_CONVENTION *ConvertCallback)(void *inst, const uint16_t *type, const void *param);

typedef struct
{
    void *inst;
    ConvertCallback cb;
    CONVERTCONTEXT context;
    atomic_int stopped;
    atomic_intptr_t process; /* ffmpeg once started, else 0 */
    thread_t thread;
} Session;

/* Zero-ended UTF-16 of at most n units to UTF-8; out needs 3 bytes a unit and the zero. */
static void to_utf8(const uint16_t *in, size_t n, char *out)
{
    for (size_t i = 0; i < n && in[i]; i++)
    {
        uint32_t c = in[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && in[i + 1] >= 0xDC00 && in[i + 1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (in[++i] - 0xDC00);
        }
        if (c < 0x80)
        {
            *out++ = (char)c;
        }
        else
        {
            static const unsigned char lead[] = { 0, 0xC0, 0xE0, 0xF0 };
            int more = c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
            *out++ = (char)(lead[more] | (c >> (6 * more)));
            while (more--)
            {
                *out++ = (char)(0x80 | ((c >> (6 * more)) & 0x3F));
            }
        }
    }
    *out = 0;
}

/* UTF-8 to zero-ended UTF-16 of at most cap units with the zero. */
static void to_utf16(const char *text, uint16_t *out, size_t cap)
{
    const unsigned char *in = (const unsigned char *)text;
    size_t n = 0;
    while (*in && n + 2 < cap)
    {
        uint32_t c = *in++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more)
        {
            c &= 0x3F >> more;
        }
        while (more-- && (*in & 0xC0) == 0x80)
        {
            c = (c << 6) | (*in++ & 0x3F);
        }
        if (c >= 0x10000)
        {
            out[n++] = (uint16_t)(0xD800 + ((c - 0x10000) >> 10));
            c = 0xDC00 + (c & 0x3FF);
        }
        out[n++] = (uint16_t)c;
    }
    out[n] = 0;
}

/* Starts argv (UTF-8, found on PATH) with its output and errors in *out; returns it, or 0. */
static intptr_t process_start(char *const argv[], FILE **out)
{
#ifdef _WIN32
    /* Only one child at a time may be started while a pipe end is inheritable. */
    static SRWLOCK lock = SRWLOCK_INIT;
    SECURITY_ATTRIBUTES sa = { sizeof sa, NULL, TRUE };
    STARTUPINFOW si = { sizeof si };
    PROCESS_INFORMATION pi;
    HANDLE rd, wr;
    wchar_t cmd[8192];
    size_t n = 0;
    BOOL started;
    for (int i = 0; argv[i]; i++)
    {
        cmd[n++] = L'"';
        n += MultiByteToWideChar(CP_UTF8, 0, argv[i], -1, cmd + n, 8000 - (int)n) - 1;
        cmd[n++] = L'"';
        cmd[n++] = L' ';
    }
    cmd[n] = 0;
    AcquireSRWLockExclusive(&lock);
    if (!CreatePipe(&rd, &wr, &sa, 0))
    {
        ReleaseSRWLockExclusive(&lock);
        return 0;
    }
    SetHandleInformation(rd, HANDLE_FLAG_INHERIT, 0);
    si.dwFlags = STARTF_USESTDHANDLES;
    si.hStdOutput = wr;
    si.hStdError = wr;
    started = CreateProcessW(NULL, cmd, NULL, NULL, TRUE, CREATE_NO_WINDOW, NULL, NULL, &si, &pi);
    CloseHandle(wr);
    ReleaseSRWLockExclusive(&lock);
    if (!started)
    {
        CloseHandle(rd);
        return 0;
    }
    CloseHandle(pi.hThread);
    *out = _fdopen(_open_osfhandle((intptr_t)rd, _O_RDONLY), "r");
    return (intptr_t)pi.hProcess;
#else
    posix_spawn_file_actions_t actions;
    pid_t pid;
    int fd[2], error;
    if (pipe2(fd, O_CLOEXEC) != 0)
    {
        return 0;
    }
    posix_spawn_file_actions_init(&actions);
    posix_spawn_file_actions_adddup2(&actions, fd[1], 1);
    posix_spawn_file_actions_adddup2(&actions, fd[1], 2);
    error = posix_spawnp(&pid, argv[0], &actions, NULL, argv, environ);
    posix_spawn_file_actions_destroy(&actions);
    close(fd[1]);
    if (error)
    {
        close(fd[0]);
        return 0;
    }
    *out = fdopen(fd[0], "r");
    return pid;
#endif
}

/* Waits for the end and gives the exit code. The process stays known until process_free, so a
   late process_kill can't reach another one. */
static int process_wait(intptr_t process)
{
#ifdef _WIN32
    DWORD code;
    WaitForSingleObject((HANDLE)process, INFINITE);
    GetExitCodeProcess((HANDLE)process, &code);
    return (int)code;
#else
    siginfo_t info;
    if (waitid(P_PID, (id_t)process, &info, WEXITED | WNOWAIT) != 0)
    {
        return -1;
    }
    return info.si_code == CLD_EXITED ? info.si_status : -1;
#endif
}

static void process_kill(intptr_t process)
{
#ifdef _WIN32
    TerminateProcess((HANDLE)process, 1);
#else
    kill((pid_t)process, SIGKILL);
#endif
}

static void process_free(intptr_t process)
{
#ifdef _WIN32
    CloseHandle((HANDLE)process);
#else
    waitpid((pid_t)process, NULL, 0);
#endif
}

/* Hands an event on, unless the session was stopped. */
static void report(Session *s, const char *type, const char *text)
{
    uint16_t type16[64], text16[4096];
    if (atomic_load(&s->stopped))
    {
        return;
    }
    to_utf16(type, type16, 64);
    to_utf16(text, text16, 4096);
    s->cb(s->inst, type16, text16);
}

static THREAD_FUNCTION convert_thread(void *arg)
{
    Session *s = arg;
    const MEDIAINFO *src = &s->context.Src, *des = &s->context.Des;
    char source[800], target[800], container[100], video[100], audio[100], line[4096];
    char vBitrate[16], vFramerate[16], vSize[32], aBitrate[16], aSamplerate[16], aChannels[16];
    char *argv[40];
    int n = 0, percent, last = -1;
    intptr_t process;
    FILE *output;

    report(s, "Convert_TranscodeStart", "");
    if (src->Duration <= 0)
    {
        report(s, "Convert_FormatError", "");
        return 0;
    }
    to_utf8(src->Filename, 260, source);
    to_utf8(des->Filename, 260, target);
    to_utf8(des->cFormat, 32, container);
    to_utf8(des->vFormat, 32, video);
    to_utf8(des->aFormat, 32, audio);
    snprintf(vBitrate, sizeof vBitrate, "%d", des->vBitrate);
    snprintf(vFramerate, sizeof vFramerate, "%g", des->vFramerate);
    snprintf(vSize, sizeof vSize, "%dx%d", des->vWidth, des->vHeight);
    snprintf(aBitrate, sizeof aBitrate, "%d", des->aBitrate);
    snprintf(aSamplerate, sizeof aSamplerate, "%d", des->aSamplerate);
    snprintf(aChannels, sizeof aChannels, "%d", des->aChannels);

    argv[n++] = "ffmpeg";
    argv[n++] = "-hide_banner";
    argv[n++] = "-nostdin";
    argv[n++] = "-nostats";
    argv[n++] = "-y";
    argv[n++] = "-i";
    argv[n++] = source;
    if (video[0])
    {
        argv[n++] = "-c:v";
        argv[n++] = video;
        argv[n++] = "-b:v";
        argv[n++] = vBitrate;
        argv[n++] = "-r";
        argv[n++] = vFramerate;
        argv[n++] = "-s";
        argv[n++] = vSize;
    }
    else
    {
        argv[n++] = "-vn";
    }
    argv[n++] = "-c:a";
    argv[n++] = audio;
    argv[n++] = "-b:a";
    argv[n++] = aBitrate;
    argv[n++] = "-ar";
    argv[n++] = aSamplerate;
    argv[n++] = "-ac";
    argv[n++] = aChannels;
    argv[n++] = "-f";
    argv[n++] = container;
    argv[n++] = "-progress";
    argv[n++] = "pipe:1";
    argv[n++] = target;
    argv[n] = NULL;

    process = process_start(argv, &output);
    if (!process)
    {
        report(s, "Convert_TranscodeFailed", "");
        return 0;
    }
    atomic_store(&s->process, process);
    /* A stop that came before the process was known has not ended it. */
    if (atomic_load(&s->stopped))
    {
        process_kill(process);
    }
    while (fgets(line, sizeof line, output))
    {
        size_t key = strspn(line, "abcdefghijklmnopqrstuvwxyz0123456789_");
        line[strcspn(line, "\r\n")] = 0;
        if (key == 0 || line[key] != '=')
        {
            if (line[0])
            {
                report(s, "Convert_LogReport", line);
            }
        }
        else if (strncmp(line, "out_time_us=", 12) == 0)
        {
            percent = (int)(atoll(line + 12) * 100 / src->Duration);
            if (percent > 100)
            {
                percent = 100;
            }
            if (percent > last)
            {
                char text[16];
                last = percent;
                snprintf(text, sizeof text, "%d", percent);
                report(s, "Convert_Transcoding", text);
            }
        }
    }
    fclose(output);
    report(s, process_wait(process) == 0 ? "Convert_TranscodeFinished" : "Convert_TranscodeFailed", "");
    return 0;
}

EXPORT void *MediaConvert_Start(void *inst, ConvertCallback cb, const CONVERTCONTEXT *context)
{
    Session *s = calloc(1, sizeof *s);
    uint16_t init[32];
    s->inst = inst;
    s->cb = cb;
    s->context = *context;
    to_utf16("Convert_TranscodeInit", init, 32);
    cb(inst, init, s);
#ifdef _WIN32
    s->thread = CreateThread(NULL, 0, convert_thread, s, 0, NULL);
#else
    pthread_create(&s->thread, NULL, convert_thread, s);
#endif
    return s;
}

EXPORT int MediaConvert_Stop(void *h)
{
    Session *s = h;
    intptr_t process;
    if (!s)
    {
        return 0;
    }
    atomic_store(&s->stopped, 1);
    process = atomic_load(&s->process);
    if (process)
    {
        process_kill(process);
    }
#ifdef _WIN32
    WaitForSingleObject(s->thread, INFINITE);
    CloseHandle(s->thread);
#else
    pthread_join(s->thread, NULL);
#endif
    process = atomic_load(&s->process);
    if (process)
    {
        process_free(process);
    }
    free(s);
    return 1;
}

/* Fills Filesize and Duration; returns 0, or non-zero when ffprobe can't read the file. */
EXPORT int GetMediaInfo(MEDIAINFO *info)
{
    char name[800], line[256];
    char *argv[] = { "ffprobe", "-v", "error", "-show_entries", "format=duration,size",
                     "-of", "default=noprint_wrappers=1", name, NULL };
    intptr_t process;
    FILE *output;
    int code;
    to_utf8(info->Filename, 260, name);
    process = process_start(argv, &output);
    if (!process)
    {
        return -1;
    }
    while (fgets(line, sizeof line, output))
    {
        if (strncmp(line, "duration=", 9) == 0)
        {
            info->Duration = (int64_t)(atof(line + 9) * 1000000);
        }
        else if (strncmp(line, "size=", 5) == 0)
        {
            info->Filesize = atoll(line + 5);
        }
    }
    fclose(output);
    code = process_wait(process);
    process_free(process);
    return code;
}
