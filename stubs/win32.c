/* Stand-in for the six Windows calls in src/Program.cs (kernel32 and user32), for Mono on a
 * machine without Windows. src/App.config maps those DLLs to this library. The foreground
 * window stands for the launching process, so its "window" is the parent's process id. The
 * process already has its terminal, so the console calls succeed and do nothing. */
#include <stdint.h>
#include <unistd.h>

void *GetForegroundWindow(void)
{
    return (void *)(intptr_t)getppid();
}

unsigned int GetWindowThreadProcessId(void *hWnd, int *lpdwProcessId)
{
    *lpdwProcessId = (int)(intptr_t)hWnd;
    return (unsigned int)(intptr_t)hWnd;
}

int ShowWindow(void *hWnd, int nCmdShow)
{
    return 0;
}

int AllocConsole(void)
{
    return 1;
}

int AttachConsole(int dwProcessId)
{
    return 1;
}

int FreeConsole(void)
{
    return 1;
}
