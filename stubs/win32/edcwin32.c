/*
 * Stand-in for the two Windows system calls GalviVo.dll makes, for Mono on Linux (mapped by the
 * dllmap in GalviVo.dll.config):
 *   user32   GetClientRect: the size of a Mono WinForms window, which is an X11 window, as far as it
 *            shows inside its parent (Mono sizes a form's X11 window with the frame it leaves to a
 *            window manager, and its parent to the client area).
 *   kernel32 GetPrivateProfileString: a value from an .ini file; a relative file name is looked up
 *            in the folder that $WINDIR names, as Windows looks in its Windows directory.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <ctype.h>
#include <X11/Xlib.h>

typedef struct { int left, top, right, bottom; } RECT;

int GetClientRect(unsigned long hwnd, RECT *rect)
{
    Display *display = XOpenDisplay(NULL);
    XWindowAttributes attributes, outer;
    Window root, parent, *children = NULL;
    unsigned int count;
    int ok;

    if (display == NULL)
        return 0;
    ok = XGetWindowAttributes(display, (Window)hwnd, &attributes);
    if (ok) {
        rect->left = rect->top = 0;
        rect->right = attributes.width;
        rect->bottom = attributes.height;
        if (XQueryTree(display, (Window)hwnd, &root, &parent, &children, &count) && parent != root
            && XGetWindowAttributes(display, parent, &outer)) {
            if (outer.width - attributes.x < rect->right)
                rect->right = outer.width - attributes.x;
            if (outer.height - attributes.y < rect->bottom)
                rect->bottom = outer.height - attributes.y;
        }
        if (children != NULL)
            XFree(children);
    }
    XCloseDisplay(display);
    return ok != 0;
}

static char *trim(char *text)
{
    char *end;
    while (isspace((unsigned char)*text))
        text++;
    end = text + strlen(text);
    while (end > text && isspace((unsigned char)end[-1]))
        *--end = '\0';
    return text;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *buffer, int size, const char *file)
{
    char path[4096], line[1024];
    const char *value = def ? def : "";
    char found[1024];
    int in_section = 0;
    FILE *ini;

    if (file[0] == '/' || getenv("WINDIR") == NULL)
        snprintf(path, sizeof path, "%s", file);
    else
        snprintf(path, sizeof path, "%s/%s", getenv("WINDIR"), file);

    ini = fopen(path, "r");
    while (ini != NULL && fgets(line, sizeof line, ini) != NULL) {
        char *text = trim(line), *equals;
        if (text[0] == '[') {
            char *close = strchr(text, ']');
            if (close != NULL)
                *close = '\0';
            in_section = strcasecmp(trim(text + 1), section) == 0;
        } else if (in_section && (equals = strchr(text, '=')) != NULL) {
            *equals = '\0';
            if (strcasecmp(trim(text), key) == 0) {
                snprintf(found, sizeof found, "%s", trim(equals + 1));
                value = found;
                break;
            }
        }
    }
    if (ini != NULL)
        fclose(ini);

    if (size <= 0)
        return 0;
    snprintf(buffer, size, "%s", value);
    return (int)strlen(buffer);
}
