/*
 * Stand-in for Windows COM (ole32.dll), which Linux lacks: built only off Windows, as
 * libole32.so next to Quametix.exe, and found by Mono through LD_LIBRARY_PATH.
 * No COM server runs on this host. CoCreateInstance hands out one object that answers
 * every interface and fails every method with E_NOTIMPL, so the program's own COM calls
 * (Network List Manager, Windows Firewall, Task Scheduler) fail as catchable exceptions
 * instead of Mono aborting the process when the class cannot be created.
 */
#include <stdint.h>

#define E_NOTIMPL ((int32_t)0x80004001)

typedef struct { void **vtable; } com_object;

static int32_t query_interface(com_object *self, const void *iid, void **result)
{
    *result = self;
    return 0;
}

static uint32_t add_ref(com_object *self) { return 1; }

static uint32_t release(com_object *self) { return 1; }

static int32_t not_implemented(com_object *self) { return E_NOTIMPL; }

static void *vtable[256];
static com_object object = { vtable };

int32_t CoCreateInstance(const void *clsid, void *outer, uint32_t context, const void *iid, void **result)
{
    int i;
    vtable[0] = (void *)query_interface;
    vtable[1] = (void *)add_ref;
    vtable[2] = (void *)release;
    for (i = 3; i < 256; i++)
        vtable[i] = (void *)not_implemented;
    *result = &object;
    return 0;
}
