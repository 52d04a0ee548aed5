/*
 * Stand-in for the Windows console calls (kernel32 AttachConsole, AllocConsole, GetConsoleWindow; user32 ShowWindow)
 * that CobraComSync's --console and -h switches make. A terminal can't be created or hidden here: the calls report a
 * console when the program's output is a terminal and otherwise do nothing.
 */
#include <stdint.h>
#include <unistd.h>

int AttachConsole(int process) { (void)process; return isatty(1); }
int AllocConsole(void) { return 1; }
void *GetConsoleWindow(void) { return isatty(1) ? (void *)(intptr_t)1 : (void *)0; }
int ShowWindow(void *window, int show) { (void)show; return window != 0; }
