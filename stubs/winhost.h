/*
 * Stand-in for the Windows host, shared by the lib<dll>.so stand-ins of stubs/.
 * Not part of Vedi COM: it reads the machine state (processes, handles, monitors, switches)
 * from a text file, stubs/machine.txt or the file named by VEDICOM_MACHINE, again at every
 * call, so that an edit shows at the next call. Strings cross the boundary as UTF-16, as
 * Windows' own W functions pass them.
 */
#ifndef WINHOST_H
#define WINHOST_H

#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef int32_t NTSTATUS;
typedef void *HANDLE;
typedef uint16_t WCHAR;

#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122

#define PROCESS_DUP_HANDLE 0x0040u
#define PROCESS_QUERY_INFORMATION 0x0400u
#define PROCESS_QUERY_LIMITED_INFORMATION 0x1000u

/* Windows' SetLastError: Mono reads errno after a call declared with SetLastError = true. */
#define SET_LAST_ERROR(code) (errno = (code))

/* Handles given out: the tag in the top byte, then what the handle stands for. */
#define TAG_PROCESS 0x51ull
#define TAG_COPY 0x52ull
#define CURRENT_PROCESS ((HANDLE)(intptr_t)-1)

static HANDLE process_handle(uint32_t pid, uint32_t access)
{
    return (HANDLE)(uintptr_t)((TAG_PROCESS << 56) | ((uint64_t)(access & 0xFFFFFF) << 32) | pid);
}

static HANDLE copy_handle(uint32_t pid, uint32_t value)
{
    return (HANDLE)(uintptr_t)((TAG_COPY << 56) | ((uint64_t)pid << 24) | (value & 0xFFFFFF));
}

static int handle_tag(HANDLE h) { return (int)((uint64_t)(uintptr_t)h >> 56); }

static uint32_t process_pid(HANDLE h) { return (uint32_t)(uintptr_t)h; }

static uint32_t process_access(HANDLE h) { return (uint32_t)(((uint64_t)(uintptr_t)h >> 32) & 0xFFFFFF); }

/* ------------------------------------------------------------------ the state file */

typedef struct { char *text; char *pos; } state_t;

static void state_open(state_t *s)
{
    const char *path = getenv("VEDICOM_MACHINE");
    FILE *f = fopen(path && *path ? path : "stubs/machine.txt", "rb");
    long size = 0;
    if (f && fseek(f, 0, SEEK_END) == 0) size = ftell(f);
    s->text = calloc(1, (size_t)(size > 0 ? size : 0) + 1);
    if (f) {
        rewind(f);
        if (size > 0 && fread(s->text, 1, (size_t)size, f) != (size_t)size) s->text[0] = 0;
        fclose(f);
    }
    s->pos = s->text;
}

static void state_close(state_t *s) { free(s->text); }

/* The rest of the next line that starts with word, spaces skipped; NULL after the last. */
static char *state_next(state_t *s, const char *word)
{
    size_t n = strlen(word);
    while (*s->pos) {
        char *line = s->pos, *end = strchr(line, '\n');
        if (end) { *end = 0; s->pos = end + 1; } else s->pos = line + strlen(line);
        size_t len = strlen(line);
        while (len && (line[len - 1] == '\r' || line[len - 1] == ' ' || line[len - 1] == '\t')) line[--len] = 0;
        while (*line == ' ' || *line == '\t') line++;
        if (strncmp(line, word, n) == 0 && (line[n] == 0 || line[n] == ' ' || line[n] == '\t')) {
            line += n;
            while (*line == ' ' || *line == '\t') line++;
            return line;
        }
    }
    return NULL;
}

/* Whether a line "word value" is in the file, such as "extended-table refused". */
static int state_has(const char *word, const char *value)
{
    state_t s;
    char *rest;
    int found = 0;
    state_open(&s);
    while (!found && (rest = state_next(&s, word)) != NULL) found = strcmp(rest, value) == 0;
    state_close(&s);
    return found;
}

/* "process <pid> <image path, or - when it cannot be read>": copies the path; 0 when unknown. */
static int find_process(uint32_t pid, char *path, size_t size)
{
    state_t s;
    char *rest;
    int found = 0;
    state_open(&s);
    while (!found && (rest = state_next(&s, "process")) != NULL) {
        char *end;
        if (strtoul(rest, &end, 0) != pid || end == rest) continue;
        while (*end == ' ' || *end == '\t') end++;
        snprintf(path, size, "%s", end);
        found = 1;
    }
    state_close(&s);
    return found;
}

typedef struct { uint32_t pid, value; char type[64]; char name[512]; } handle_t;

/* The next "handle <owner pid> <handle value> <object type> [<object name>]" line. */
static int read_handle(state_t *s, handle_t *h)
{
    char *rest;
    int used = 0;
    while ((rest = state_next(s, "handle")) != NULL) {
        h->name[0] = 0;
        if (sscanf(rest, "%u %i %63s %n", &h->pid, (int *)&h->value, h->type, &used) < 3) continue;
        snprintf(h->name, sizeof h->name, "%s", rest + used);
        return 1;
    }
    return 0;
}

static int find_handle(uint32_t pid, uint32_t value, handle_t *out)
{
    state_t s;
    int found = 0;
    state_open(&s);
    while (!found && read_handle(&s, out)) found = out->pid == pid && out->value == value;
    state_close(&s);
    return found;
}

/* The object a duplicate stands for, read again from the file. */
static int copy_target(HANDLE h, handle_t *out)
{
    uint64_t v = (uint64_t)(uintptr_t)h;
    return handle_tag(h) == (int)TAG_COPY && find_handle((uint32_t)(v >> 24), (uint32_t)(v & 0xFFFFFF), out);
}

/* Pipes, whose name query can wait forever on Windows. */
static int is_pipe(const handle_t *h) { return strncmp(h->name, "\\Device\\NamedPipe\\", 18) == 0; }

/* ------------------------------------------------------------------ UTF-16 */

static size_t utf16_from_utf8(const char *in, WCHAR *out)
{
    size_t n = 0;
    const unsigned char *p = (const unsigned char *)in;
    while (*p) {
        uint32_t c = *p++;
        if (c >= 0xE0 && p[0] && p[1]) { c = ((c & 0x0F) << 12) | ((p[0] & 0x3F) << 6) | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0 && p[0]) { c = ((c & 0x1F) << 6) | (p[0] & 0x3F); p += 1; }
        if (out) out[n] = (WCHAR)c;
        n++;
    }
    if (out) out[n] = 0;
    return n;
}

static void utf8_from_utf16(const WCHAR *in, char *out, size_t size)
{
    size_t n = 0;
    for (; in && *in && n + 4 < size; in++) {
        uint32_t c = *in;
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | (c >> 6)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xE0 | (c >> 12)); out[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
}

#endif
