/* Stand-in for Windows' shell32.dll, built into libshell32.so beside the exe, for the one call the
 * uninstaller makes: ShellExecute with the verb "TaskbarunPin" on an item of the taskbar's
 * pinned-items folder, which unpins it by removing the item's file (backslashes read as folder
 * separators). Like ShellExecute it returns a value above 32 on success, 32 or less on failure. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define SE_ERR_FNF 2
#define SE_ERR_NOASSOC 31
#define SUCCEEDED 42

intptr_t ShellExecute(void *hwnd, const char *operation, const char *file, const char *parameters,
                      const char *directory, int show_command)
{
    if (operation == NULL || strcasecmp(operation, "TaskbarunPin") != 0 || file == NULL)
        return SE_ERR_NOASSOC;
    char *path = strdup(file);
    for (char *c = path; *c; c++)
        if (*c == '\\')
            *c = '/';
    char *name = strrchr(path, '/');
    const char *folder = "/User Pinned/TaskBar";
    size_t length = strlen(folder);
    int pinned = name != NULL && (size_t)(name - path) >= length && strncasecmp(name - length, folder, length) == 0;
    int removed = pinned && unlink(path) == 0;
    free(path);
    return removed ? SUCCEEDED : SE_ERR_FNF;
}
