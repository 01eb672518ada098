/* Stand-in for macOS's /usr/lib/libc.dylib, installed by stubs/install: the spawn calls with the
 * macOS declarations the program uses (posix_spawnattr_t is a pointer there and POSIX_SPAWN_SETSID
 * is 0x400), carried out by this machine's libc. kill and waitpid come from libc unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdlib.h>
#include <sys/types.h>

#define MAC_POSIX_SPAWN_SETSID 0x400
#define GLIBC_POSIX_SPAWN_SETSID 0x80
#define GLIBC_ATTR_SIZE 512 /* room for glibc's posix_spawnattr_t (336 bytes) */

int posix_spawnattr_init(void **attr)
{
    int (*init)(void *) = dlsym(RTLD_NEXT, "posix_spawnattr_init");
    *attr = malloc(GLIBC_ATTR_SIZE);
    return init(*attr);
}

int posix_spawnattr_destroy(void **attr)
{
    int (*destroy)(void *) = dlsym(RTLD_NEXT, "posix_spawnattr_destroy");
    int result = destroy(*attr);
    free(*attr);
    *attr = NULL;
    return result;
}

int posix_spawnattr_setflags(void **attr, short flags)
{
    int (*setflags)(void *, short) = dlsym(RTLD_NEXT, "posix_spawnattr_setflags");
    return setflags(*attr, (flags & MAC_POSIX_SPAWN_SETSID) ? GLIBC_POSIX_SPAWN_SETSID : 0);
}

int posix_spawn(pid_t *pid, const char *path, const void *actions, void **attr, char *const argv[], char *const envp[])
{
    int (*spawn)(pid_t *, const char *, const void *, const void *, char *const[], char *const[]) = dlsym(RTLD_NEXT, "posix_spawn");
    return spawn(pid, path, actions, attr ? *attr : NULL, argv, envp);
}
