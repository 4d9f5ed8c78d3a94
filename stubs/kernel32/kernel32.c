/*
 * Stand-in for the two kernel32.dll entry points that DPfMain calls, which Mono does not have.
 * A named auto-reset event is a POSIX named semaphore: CreateEvent opens or creates it by name,
 * WaitForSingleObject takes it without waiting (the program polls with a timeout of 0), and
 * another process signals the event by posting the semaphore of the same name ("/" + event name).
 * Mapped in the program's .config with a dllmap.
 */
#include <fcntl.h>
#include <semaphore.h>
#include <stdint.h>
#include <stdio.h>

#define WAIT_OBJECT_0 0
#define WAIT_TIMEOUT 0x102

void *CreateEvent(void *attributes, int manualReset, int initialState, const char *name)
{
    char path[256];
    sem_t *sem;
    (void)attributes;
    (void)manualReset;
    snprintf(path, sizeof path, "/%s", name);
    sem = sem_open(path, O_CREAT, 0600, initialState ? 1 : 0);
    return sem == SEM_FAILED ? NULL : sem;
}

intptr_t WaitForSingleObject(void *handle, int milliseconds)
{
    (void)milliseconds;
    return handle != NULL && sem_trywait((sem_t *)handle) == 0 ? WAIT_OBJECT_0 : WAIT_TIMEOUT;
}
