/* Stand-in for kernel32.dll under Mono on Linux: only the calls that the wake helper's Procs
   makes, answered from /proc. A process handle is the pid itself. For a Mono process the image
   is the .exe it runs, its Windows separators read as '/'. Build:
   gcc -shared -fPIC -o libkernel32.so kernel32.c */
#include <ctype.h>
#include <errno.h>
#include <limits.h>
#include <malloc.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

#define STILL_ACTIVE 259
#define ERROR_INVALID_PARAMETER 87

/* The state letter of /proc/<pid>/stat, or 0 when the process is gone. */
static char state_of(uint32_t pid) {
  char path[64], line[512];
  snprintf(path, sizeof path, "/proc/%u/stat", pid);
  FILE *f = fopen(path, "r");
  if (!f) return 0;
  size_t n = fread(line, 1, sizeof line - 1, f);
  fclose(f);
  line[n] = 0;
  char *close = strrchr(line, ')');
  return close && close[1] == ' ' ? close[2] : 0;
}

void *OpenProcess(uint32_t access, int inherit, uint32_t pid) {
  (void)access; (void)inherit;
  char state = state_of(pid);
  if (!state || state == 'Z' || state == 'X') { errno = ERROR_INVALID_PARAMETER; return NULL; }
  return (void *)(uintptr_t)pid;
}

int CloseHandle(void *handle) { (void)handle; return 1; }

/* The pseudo handle of the calling process, as Windows gives it. */
void *GetCurrentProcess(void) { return (void *)(intptr_t)-1; }

static uint32_t pid_of(void *handle) {
  return (intptr_t)handle == -1 ? (uint32_t)getpid() : (uint32_t)(uintptr_t)handle;
}

int GetExitCodeProcess(void *handle, uint32_t *code) {
  char state = state_of(pid_of(handle));
  /* An exited process's code is not kept by Linux for strangers; it reads as 0. */
  *code = state && state != 'Z' && state != 'X' ? STILL_ACTIVE : 0;
  return 1;
}

static int ends_with_exe(const char *s) {
  size_t n = strlen(s);
  return n >= 4 && s[n - 4] == '.' && tolower(s[n - 3]) == 'e' && tolower(s[n - 2]) == 'x' && tolower(s[n - 1]) == 'e';
}

int QueryFullProcessImageNameW(void *handle, uint32_t flags, uint16_t *name, int *size) {
  (void)flags;
  uint32_t pid = pid_of(handle);
  char path[64], image[PATH_MAX * 2], args[8192];
  snprintf(path, sizeof path, "/proc/%u/exe", pid);
  ssize_t n = readlink(path, image, PATH_MAX);
  if (n <= 0) { errno = ERROR_INVALID_PARAMETER; return 0; }
  image[n] = 0;
  const char *base = strrchr(image, '/');
  if (strncmp(base ? base + 1 : image, "mono", 4) == 0) {
    snprintf(path, sizeof path, "/proc/%u/cmdline", pid);
    FILE *f = fopen(path, "r");
    size_t length = f ? fread(args, 1, sizeof args - 1, f) : 0;
    if (f) fclose(f);
    args[length] = 0;
    for (size_t at = 0; at < length; at += strlen(args + at) + 1) {
      if (!ends_with_exe(args + at)) continue;
      image[0] = 0;
      if (args[at] != '/') {
        snprintf(path, sizeof path, "/proc/%u/cwd", pid);
        ssize_t cwd = readlink(path, image, PATH_MAX);
        if (cwd <= 0) break;
        image[cwd] = '/';
        image[cwd + 1] = 0;
      }
      strncat(image, args + at, sizeof image - strlen(image) - 1);
      for (char *c = image; *c; c++) if (*c == '\\') *c = '/';
      break;
    }
  }
  int chars = (int)strlen(image);
  if (chars + 1 > *size) { errno = ERROR_INVALID_PARAMETER; return 0; }
  for (int i = 0; i <= chars; i++) name[i] = (unsigned char)image[i];
  *size = chars;
  return 1;
}

/* Linux has no working-set trim; giving freed heap back to the system is the nearest thing. */
int SetProcessWorkingSetSize(void *process, intptr_t min, intptr_t max) {
  (void)process; (void)min; (void)max;
  malloc_trim(0);
  return 1;
}
