/*
 * 替身：Windows 的 user32.dll（只有 Program.cs 用到的 RegisterWindowMessage、PostMessage）。
 * Mono 没有 user32，构建时在非 Windows 上编译成 libuser32.so，放在 exe 旁边。
 * RegisterWindowMessage：同一名字在每个进程里给出同一个 0xC000–0xFFFF 的消息号；
 * PostMessage：这里到不了别的进程，只报告失败。
 */
#include <stdint.h>

/* CharSet.Unicode：名字以 UTF-16 传入 */
int RegisterWindowMessage(const uint16_t *name)
{
    uint32_t h = 2166136261u;
    if (!name || !*name) return 0;
    for (; *name; name++) { h ^= *name; h *= 16777619u; }
    return 0xC000 + (int)(h % 0x4000);
}

int PostMessage(void *hwnd, int msg, void *wparam, void *lparam)
{
    (void)hwnd; (void)msg; (void)wparam; (void)lparam;
    return 0;
}
