/*
 * Stand-in for Windows' user32.dll (the window in front, the keyboard and the mouse), built into
 * libuser32.so by stubs/start. It exports only what Program.cs calls.
 *
 * Each call of GetForegroundWindow takes the next line of the file named by USER32_INPUT:
 *   window TITLE   a new window with that title comes to the front
 *   down KEY       KEY goes down: one character (its code) or a hex code such as 0x01
 *   up KEY         KEY goes up
 *   (empty line)   nothing changes
 * When the file is used up, the process ends with exit code 0. Sent input is printed, a line each.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

static FILE *input;
static int opened;
static intptr_t window;
static char title[256];
static int keys[256];

static int key_code(const char *key)
{
    return strlen(key) == 1 ? (unsigned char)key[0] : (int)strtol(key, NULL, 16) & 0xff;
}

void *GetForegroundWindow(void)
{
    char line[300];

    if (!opened)
    {
        const char *path = getenv("USER32_INPUT");
        opened = 1;
        input = path ? fopen(path, "r") : NULL;
    }
    if (!input)
        return (void *)window;
    if (!fgets(line, sizeof line, input))
    {
        fflush(stdout);
        _exit(0);
    }
    line[strcspn(line, "\r\n")] = 0;
    if (strncmp(line, "window ", 7) == 0)
    {
        window++;
        snprintf(title, sizeof title, "%s", line + 7);
    }
    else if (strncmp(line, "down ", 5) == 0)
        keys[key_code(line + 5)] = 1;
    else if (strncmp(line, "up ", 3) == 0)
        keys[key_code(line + 3)] = 0;
    return (void *)window;
}

int GetWindowText(void *hWnd, uint16_t *text, int max)
{
    int n = 0;

    (void)hWnd;
    while (title[n] && n < max - 1)
    {
        text[n] = (unsigned char)title[n];
        n++;
    }
    if (max > 0)
        text[n] = 0;
    return n;
}

short GetAsyncKeyState(int key)
{
    return key >= 0 && key < 256 && keys[key] ? (short)0x8000 : 0;
}

void keybd_event(unsigned char vk, unsigned char scan, unsigned int flags, void *extra)
{
    (void)scan;
    (void)extra;
    printf("keybd_event 0x%02X %s\n", vk, flags & 2 ? "up" : "down");
    fflush(stdout);
}

void mouse_event(int flags, int dx, int dy, int data, void *extra)
{
    (void)dx;
    (void)dy;
    (void)data;
    (void)extra;
    printf("mouse_event 0x%02X\n", flags);
    fflush(stdout);
}
