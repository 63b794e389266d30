/*
 * Stand-in for kernel32.dll (built as libkernel32.so, which Mono loads for "kernel32"): the
 * process and handle calls that PortScanner makes, answered from the machine state file (see
 * winhost.h). Lines of that file that this library reads:
 *   process <pid> <image path, or - when it cannot be read>
 *   handle <owner pid> <handle value> <object type> [<object name>]
 * Failures answer as Windows does: NULL or FALSE, with the error code for GetLastError.
 */
#include "winhost.h"

#define FILE_TYPE_UNKNOWN 0
#define FILE_TYPE_DISK 1
#define FILE_TYPE_CHAR 2
#define FILE_TYPE_PIPE 3

HANDLE GetCurrentProcess(void) { return CURRENT_PROCESS; }

HANDLE OpenProcess(DWORD access, BOOL inherit, DWORD pid)
{
    char path[1024];
    (void)inherit;
    if (!find_process(pid, path, sizeof path)) { SET_LAST_ERROR(ERROR_INVALID_PARAMETER); return NULL; }
    return process_handle(pid, access);
}

BOOL CloseHandle(HANDLE handle)
{
    int tag = handle_tag(handle);
    if (tag == (int)TAG_PROCESS || tag == (int)TAG_COPY) return 1;
    SET_LAST_ERROR(ERROR_INVALID_HANDLE);
    return 0;
}

/* Only from a process opened with PROCESS_DUP_HANDLE into this one. */
BOOL DuplicateHandle(HANDLE sourceProcess, HANDLE sourceHandle, HANDLE targetProcess, HANDLE *targetHandle,
                     DWORD access, BOOL inherit, DWORD options)
{
    uint32_t pid = process_pid(sourceProcess), value = (uint32_t)(uintptr_t)sourceHandle;
    handle_t h;
    (void)access; (void)inherit; (void)options;
    if (handle_tag(sourceProcess) != (int)TAG_PROCESS || targetProcess != CURRENT_PROCESS) {
        SET_LAST_ERROR(ERROR_INVALID_HANDLE);
        return 0;
    }
    if (!(process_access(sourceProcess) & PROCESS_DUP_HANDLE)) { SET_LAST_ERROR(ERROR_ACCESS_DENIED); return 0; }
    if (!find_handle(pid, value, &h)) { SET_LAST_ERROR(ERROR_INVALID_HANDLE); return 0; }
    *targetHandle = copy_handle(pid, value);
    return 1;
}

DWORD GetFileType(HANDLE handle)
{
    handle_t h;
    if (!copy_target(handle, &h)) { SET_LAST_ERROR(ERROR_INVALID_HANDLE); return FILE_TYPE_UNKNOWN; }
    if (strcmp(h.type, "File") != 0) return FILE_TYPE_UNKNOWN;
    if (is_pipe(&h)) return FILE_TYPE_PIPE;
    if (strncmp(h.name, "\\Device\\HarddiskVolume", 22) == 0) return FILE_TYPE_DISK;
    return FILE_TYPE_CHAR;
}

BOOL QueryFullProcessImageNameW(HANDLE process, DWORD flags, WCHAR *buffer, DWORD *size)
{
    char path[1024];
    size_t chars;
    (void)flags;
    if (handle_tag(process) != (int)TAG_PROCESS || !find_process(process_pid(process), path, sizeof path)) {
        SET_LAST_ERROR(ERROR_INVALID_HANDLE);
        return 0;
    }
    if (!(process_access(process) & (PROCESS_QUERY_LIMITED_INFORMATION | PROCESS_QUERY_INFORMATION)) || strcmp(path, "-") == 0) {
        SET_LAST_ERROR(ERROR_ACCESS_DENIED);
        return 0;
    }
    chars = utf16_from_utf8(path, NULL);
    if (chars + 1 > *size) { SET_LAST_ERROR(ERROR_INSUFFICIENT_BUFFER); return 0; }
    utf16_from_utf8(path, buffer);
    *size = (DWORD)chars;
    return 1;
}
