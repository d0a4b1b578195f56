/* Stand-in for the Windows user32.dll: the user32 functions that BetterMusic.exe and
   BMusicSetup.exe import, answering as a desktop with no other windows would. Built and
   registered with Mono by user32.sh. */
#include <ctype.h>
#include <stdint.h>

typedef int (*EnumWindowsProc)(void *hwnd, intptr_t lparam);

int SetProcessDPIAware(void) { return 1; }

/* The same string gives the same id in every process: a case-insensitive FNV-1a hash into
   0xC000-0xFFFF, the range of registered messages. */
unsigned int RegisterWindowMessage(const char *name) {
  uint32_t hash = 2166136261u;
  for (; name && *name; name++) hash = (hash ^ (unsigned char)tolower((unsigned char)*name)) * 16777619u;
  return 0xC000 + hash % 0x4000;
}

int PostMessage(void *hwnd, unsigned int msg, intptr_t wparam, intptr_t lparam) { return 1; }
intptr_t SendMessage(void *hwnd, int msg, intptr_t wparam, intptr_t lparam) { return 0; }
int EnumWindows(EnumWindowsProc proc, intptr_t lparam) { return 1; }

unsigned int GetWindowThreadProcessId(void *hwnd, unsigned int *pid) {
  if (pid) *pid = 0;
  return 0;
}

int GetWindowTextLength(void *hwnd) { return 0; }

int GetWindowText(void *hwnd, uint16_t *text, int count) {
  if (text && count > 0) text[0] = 0;
  return 0;
}

int IsIconic(void *hwnd) { return 0; }
int ShowWindow(void *hwnd, int cmd) { return 0; }
int SetForegroundWindow(void *hwnd) { return 0; }
int ReleaseCapture(void) { return 1; }
