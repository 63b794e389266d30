/*
 * Stand-in for ntdll.dll (built as libntdll.so, which Mono loads for "ntdll"): the system
 * handle table and object queries that PortScanner makes, answered from the machine state
 * file (see winhost.h). Lines of that file that this library reads:
 *   handle <owner pid> <handle value> <object type> [<object name>]
 *   extended-table refused          class 64 is refused, as on Windows versions without it
 *   handle-query-error <NTSTATUS>   the handle-table query fails with that status
 */
#include <unistd.h>

#include "winhost.h"

#define STATUS_SUCCESS 0
#define STATUS_INVALID_INFO_CLASS ((NTSTATUS)0xC0000003)
#define STATUS_INFO_LENGTH_MISMATCH ((NTSTATUS)0xC0000004)
#define STATUS_INVALID_HANDLE ((NTSTATUS)0xC0000008)

/* 64-bit layouts of SYSTEM_HANDLE_INFORMATION_EX and SYSTEM_HANDLE_INFORMATION. */
typedef struct {
    void *Object;
    uintptr_t UniqueProcessId;
    uintptr_t HandleValue;
    uint32_t GrantedAccess;
    uint16_t CreatorBackTraceIndex;
    uint16_t ObjectTypeIndex;
    uint32_t HandleAttributes;
    uint32_t Reserved;
} HANDLE_ENTRY_EX;

typedef struct {
    uintptr_t NumberOfHandles;
    uintptr_t Reserved;
    HANDLE_ENTRY_EX Handles[];
} HANDLE_INFO_EX;

typedef struct {
    uint16_t UniqueProcessId;
    uint16_t CreatorBackTraceIndex;
    uint8_t ObjectTypeIndex;
    uint8_t HandleAttributes;
    uint16_t HandleValue;
    void *Object;
    uint32_t GrantedAccess;
} HANDLE_ENTRY;

typedef struct {
    uint32_t NumberOfHandles;
    HANDLE_ENTRY Handles[];
} HANDLE_INFO;

typedef struct {
    uint16_t Length;
    uint16_t MaximumLength;
    WCHAR *Buffer;
} UNICODE_STRING;

/* OBJECT_TYPE_INFORMATION is 0x68 bytes on 64-bit; only its TypeName is filled. */
#define OBJECT_TYPE_INFORMATION_SIZE 0x68

/* Type indexes stay the same for a type name, as they do on Windows for one boot. */
static uint16_t type_index(const char *type)
{
    static const char *known[] = { "Directory", "Process", "Thread", "Event", "Mutant", "Semaphore",
                                   "Timer", "File", "Key", "Section", "ALPC Port", "IoCompletion" };
    uint32_t hash = 2166136261u;
    for (size_t i = 0; i < sizeof known / sizeof *known; i++)
        if (strcmp(known[i], type) == 0) return (uint16_t)(3 + i * 4);
    for (; *type; type++) hash = (hash ^ (uint8_t)*type) * 16777619u;
    return (uint16_t)(100 + hash % 150);
}

NTSTATUS NtQuerySystemInformation(int infoClass, void *buffer, uint32_t length, uint32_t *returnLength)
{
    state_t s;
    handle_t h;
    char *rest;
    uint32_t count = 0, needed;
    int extended = infoClass == 64;

    NTSTATUS error = 0;
    state_open(&s);
    if ((rest = state_next(&s, "handle-query-error")) != NULL) error = (NTSTATUS)strtoul(rest, NULL, 16);
    state_close(&s);
    if (error) return error;
    if (infoClass != 16 && !extended) return STATUS_INVALID_INFO_CLASS;
    if (extended && state_has("extended-table", "refused")) return STATUS_INVALID_INFO_CLASS;

    state_open(&s);
    while (read_handle(&s, &h)) count++;
    state_close(&s);
    needed = extended ? sizeof(HANDLE_INFO_EX) + count * sizeof(HANDLE_ENTRY_EX)
                      : sizeof(HANDLE_INFO) + count * sizeof(HANDLE_ENTRY);
    if (returnLength) *returnLength = needed;
    if (length < needed) return STATUS_INFO_LENGTH_MISMATCH;

    memset(buffer, 0, needed);
    state_open(&s);
    for (uint32_t i = 0; i < count && read_handle(&s, &h); i++) {
        void *object = (void *)(uintptr_t)(0xFFFF900000000000ull + i * 0x60);
        if (extended) {
            HANDLE_ENTRY_EX *e = &((HANDLE_INFO_EX *)buffer)->Handles[i];
            e->Object = object;
            e->UniqueProcessId = h.pid;
            e->HandleValue = h.value;
            e->ObjectTypeIndex = type_index(h.type);
        } else {
            /* The old layout has room for 16 bits of pid and handle and 8 of type. */
            HANDLE_ENTRY *e = &((HANDLE_INFO *)buffer)->Handles[i];
            e->Object = object;
            e->UniqueProcessId = (uint16_t)h.pid;
            e->HandleValue = (uint16_t)h.value;
            e->ObjectTypeIndex = (uint8_t)type_index(h.type);
        }
    }
    state_close(&s);
    if (extended) ((HANDLE_INFO_EX *)buffer)->NumberOfHandles = count;
    else ((HANDLE_INFO *)buffer)->NumberOfHandles = count;
    return STATUS_SUCCESS;
}

/* ObjectNameInformation (1) and ObjectTypeInformation (2) on a duplicate made by DuplicateHandle. */
NTSTATUS NtQueryObject(HANDLE handle, int infoClass, void *buffer, uint32_t length, uint32_t *returnLength)
{
    handle_t h;
    size_t header, chars;
    const char *text;

    if (infoClass != 1 && infoClass != 2) return STATUS_INVALID_INFO_CLASS;
    if (!copy_target(handle, &h)) return STATUS_INVALID_HANDLE;
    text = infoClass == 1 ? h.name : h.type;
    /* As on Windows, the name of a synchronous pipe is not answered while its read is pending. */
    if (infoClass == 1 && is_pipe(&h))
        for (;;) pause();
    header = infoClass == 1 ? sizeof(UNICODE_STRING) : OBJECT_TYPE_INFORMATION_SIZE;
    chars = utf16_from_utf8(text, NULL);
    if (returnLength) *returnLength = (uint32_t)(header + (chars + 1) * 2);
    if (length < header + (chars + 1) * 2) return STATUS_INFO_LENGTH_MISMATCH;

    memset(buffer, 0, header);
    UNICODE_STRING *u = buffer;
    u->Buffer = (WCHAR *)((char *)buffer + header);
    utf16_from_utf8(text, u->Buffer);
    u->Length = (uint16_t)(chars * 2);
    u->MaximumLength = (uint16_t)((chars + 1) * 2);
    return STATUS_SUCCESS;
}
