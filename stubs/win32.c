/*
 * Stand-in for the Windows input and clipboard calls that InputSimulator makes
 * (user32: keybd_event and the clipboard functions; kernel32: GlobalAlloc, GlobalLock,
 * GlobalUnlock), so that they run on Linux. It is not Windows: it holds one clipboard
 * text and keeps a record of each key going down and up and, at Ctrl+V, of the text
 * pasted. The record is printed to stderr as it grows, and tests read it with
 * stub_record() and clear it with stub_reset().
 * The test build compiles this file as user32.dll.so and as kernel32.dll.so.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define KEYEVENTF_KEYUP 0x0002
#define CF_UNICODETEXT 13
#define VK_CONTROL 0x11

static char record[65536];
static size_t record_length;
static int clipboard_open;
static void *clipboard_text; /* a GlobalAlloc block of UTF-16 text, or NULL */
static int control_down;

static void add_record(const char *line)
{
    size_t length = strlen(line);
    if (record_length + length < sizeof record) {
        memcpy(record + record_length, line, length + 1);
        record_length += length;
    }
    fputs(line, stderr);
}

/* Appends the UTF-16 text as UTF-8. */
static void add_text_record(const uint16_t *text)
{
    char line[8192] = "paste ";
    size_t at = strlen(line);
    for (; text != NULL && *text != 0 && at + 5 < sizeof line; text++) {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (text[1] - 0xDC00);
            text++;
        }
        if (c < 0x80) {
            line[at++] = (char)c;
        } else if (c < 0x800) {
            line[at++] = (char)(0xC0 | (c >> 6));
            line[at++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            line[at++] = (char)(0xE0 | (c >> 12));
            line[at++] = (char)(0x80 | ((c >> 6) & 0x3F));
            line[at++] = (char)(0x80 | (c & 0x3F));
        } else {
            line[at++] = (char)(0xF0 | (c >> 18));
            line[at++] = (char)(0x80 | ((c >> 12) & 0x3F));
            line[at++] = (char)(0x80 | ((c >> 6) & 0x3F));
            line[at++] = (char)(0x80 | (c & 0x3F));
        }
    }
    line[at++] = '\n';
    line[at] = 0;
    add_record(line);
}

const char *stub_record(void) { return record; }

void stub_reset(void)
{
    record_length = 0;
    record[0] = 0;
}

void keybd_event(uint8_t vk, uint8_t scan, uint32_t flags, uintptr_t extra)
{
    char line[32];
    int up = (flags & KEYEVENTF_KEYUP) != 0;
    (void)scan;
    (void)extra;
    snprintf(line, sizeof line, "%s 0x%02X\n", up ? "up" : "down", vk);
    add_record(line);
    if (vk == VK_CONTROL)
        control_down = !up;
    else if (vk == 'V' && !up && control_down)
        add_text_record(clipboard_text);
}

int OpenClipboard(void *owner)
{
    (void)owner;
    if (clipboard_open)
        return 0;
    clipboard_open = 1;
    return 1;
}

int CloseClipboard(void)
{
    int was_open = clipboard_open;
    clipboard_open = 0;
    return was_open;
}

int EmptyClipboard(void)
{
    if (!clipboard_open)
        return 0;
    free(clipboard_text);
    clipboard_text = NULL;
    return 1;
}

void *SetClipboardData(uint32_t format, void *memory)
{
    if (!clipboard_open || format != CF_UNICODETEXT)
        return NULL;
    if (clipboard_text != memory)
        free(clipboard_text);
    clipboard_text = memory;
    return memory;
}

void *GetClipboardData(uint32_t format)
{
    if (!clipboard_open || format != CF_UNICODETEXT)
        return NULL;
    return clipboard_text;
}

/* A global memory handle is the block itself; GlobalLock hands it back. */
void *GlobalAlloc(uint32_t flags, size_t bytes)
{
    (void)flags;
    return calloc(1, bytes);
}

void *GlobalLock(void *memory) { return memory; }

int GlobalUnlock(void *memory)
{
    (void)memory;
    return 0;
}
