/*
 * Stand-in for the Windows named file-mapping calls of Kernel32.dll, on POSIX shared memory.
 * A mapping named N is the shared-memory object "/N"; closing the creator's handle removes it.
 */
#include <fcntl.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <unistd.h>

typedef struct
{
    int fd;
    int creator;
    char name[256];
} Mapping;

/* Sizes of the views mapped, for UnmapViewOfFile, which gets only the address. */
#define MAX_VIEWS 64
static void *views[MAX_VIEWS];
static size_t view_sizes[MAX_VIEWS];

static Mapping *open_mapping(const char *lpName, int flags, int creator)
{
    Mapping *m = calloc(1, sizeof(Mapping));
    m->name[0] = '/';
    strncpy(m->name + 1, lpName, sizeof(m->name) - 2);
    m->fd = shm_open(m->name, flags, 0666);
    m->creator = creator;
    if (m->fd < 0)
    {
        free(m);
        return NULL;
    }
    return m;
}

void *CreateFileMapping(int hFile, void *lpAttributes, unsigned flProtect, unsigned dwMaxSizeHi,
                        unsigned dwMaxSizeLow, const char *lpName)
{
    Mapping *m = open_mapping(lpName, O_CREAT | O_RDWR, 1);
    if (m != NULL && ftruncate(m->fd, dwMaxSizeLow) != 0)
    {
        close(m->fd);
        shm_unlink(m->name);
        free(m);
        return NULL;
    }
    return m;
}

void *OpenFileMapping(int dwDesiredAccess, int bInheritHandle, const char *lpName)
{
    return open_mapping(lpName, O_RDWR, 0);
}

void *MapViewOfFile(void *hFileMapping, unsigned dwDesiredAccess, unsigned dwFileOffsetHigh,
                    unsigned dwFileOffsetLow, unsigned dwNumberOfBytesToMap)
{
    Mapping *m = hFileMapping;
    size_t size = dwNumberOfBytesToMap;
    void *view = mmap(NULL, size, PROT_READ | PROT_WRITE, MAP_SHARED, m->fd, dwFileOffsetLow);
    if (view == MAP_FAILED)
        return NULL;
    for (int i = 0; i < MAX_VIEWS; ++i)
    {
        if (views[i] == NULL)
        {
            views[i] = view;
            view_sizes[i] = size;
            break;
        }
    }
    return view;
}

int UnmapViewOfFile(void *lpBaseAddress)
{
    for (int i = 0; i < MAX_VIEWS; ++i)
    {
        if (views[i] == lpBaseAddress && lpBaseAddress != NULL)
        {
            views[i] = NULL;
            return munmap(lpBaseAddress, view_sizes[i]) == 0;
        }
    }
    return 0;
}

int CloseHandle(void *hObject)
{
    Mapping *m = hObject;
    if (m == NULL)
        return 0;
    close(m->fd);
    if (m->creator)
        shm_unlink(m->name);
    free(m);
    return 1;
}
