/* 替身：Windows 的 Kernel32 在 Mono 下没有，这里只提供 AppUpdater 调用的 CloseHandle。
 * Stand-in for Windows' Kernel32 under Mono: only CloseHandle, closing the handle as a file descriptor. */
#include <stdint.h>
#include <unistd.h>

int CloseHandle(intptr_t handle)
{
	if (handle <= 0)
		return 0;
	return close((int)handle) == 0;
}
