/*
 * Stand-in for the Windows network provider (mpr.dll), loaded by Mono's dllmap in its place. Its
 * network is the folder tree of the share-list stand-in (stubs/ShareCollection.cs): the root holds
 * one container "Microsoft Windows Network", that holds one workgroup, the workgroup holds one
 * server ("\\" + folder name) for each folder under the ShareRoot setting, and a server holds its
 * shares (its folders). Only the four functions and the NETRESOURCE layout that GetResNames.cs
 * declares; strings are UTF-8, as Mono marshals them here.
 */
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define NO_ERROR 0
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_BAD_NETPATH 53

enum { DISPLAY_DOMAIN = 1, DISPLAY_SERVER = 2, DISPLAY_SHARE = 3, DISPLAY_NETWORK = 6 };
enum { USAGE_CONNECTABLE = 1, USAGE_CONTAINER = 2 };

typedef struct {
    int dwScope, dwType, dwDisplayType, dwUsage;
    char *lpLocalName, *lpRemoteName, *lpComment, *lpProvider;
} NETRESOURCE;

static const char *network = "Microsoft Windows Network";
static const char *workgroup = "WORKGROUP";

typedef struct {
    int count, next, display, usage;
    char names[256][260];
} Enumeration;

/* The ShareRoot value of HKLM\Software\BeldaLio\ANS_3 in Mono's registry files. */
static int share_root(char *root, size_t size)
{
    const char *dir = getenv("MONO_REGISTRY_PATH");
    char path[1024], text[65536];
    snprintf(path, sizeof path, "%s/LocalMachine/software/beldalio/ans_3/values.xml",
             dir ? dir : "/etc/mono/registry");
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    size_t n = fread(text, 1, sizeof text - 1, f);
    fclose(f);
    text[n] = 0;
    char *value = strstr(text, "name=\"ShareRoot\"");
    if (!value || !(value = strchr(value, '>'))) return 0;
    char *end = strchr(++value, '<');
    if (!end || (size_t)(end - value) >= size) return 0;
    memcpy(root, value, end - value);
    root[end - value] = 0;
    return 1;
}

/* The folders of dir, each as prefix + name. */
static void list_folders(Enumeration *e, const char *dir, const char *prefix)
{
    DIR *d = opendir(dir);
    struct dirent *entry;
    if (!d) return;
    while ((entry = readdir(d)) && e->count < 256) {
        if (entry->d_name[0] == '.' || entry->d_type != DT_DIR) continue;
        snprintf(e->names[e->count++], 260, "%s%s", prefix, entry->d_name);
    }
    closedir(d);
}

int WNetOpenEnum(int scope, int type, int usage, NETRESOURCE *resource, void **handle)
{
    Enumeration *e = calloc(1, sizeof *e);
    char root[512], dir[1024];
    const char *name = resource ? resource->lpRemoteName : NULL;
    int have_root = share_root(root, sizeof root);
    if (!name) {
        strcpy(e->names[e->count++], network);
        e->display = DISPLAY_NETWORK;
        e->usage = USAGE_CONTAINER;
    } else if (strcmp(name, network) == 0) {
        strcpy(e->names[e->count++], workgroup);
        e->display = DISPLAY_DOMAIN;
        e->usage = USAGE_CONTAINER;
    } else if (have_root && strcmp(name, workgroup) == 0) {
        list_folders(e, root, "\\\\");
        e->display = DISPLAY_SERVER;
        e->usage = USAGE_CONTAINER;
    } else if (have_root && strncmp(name, "\\\\", 2) == 0) {
        snprintf(dir, sizeof dir, "%s/%s", root, name + 2);
        char prefix[300];
        snprintf(prefix, sizeof prefix, "%s\\", name);
        list_folders(e, dir, prefix);
        e->display = DISPLAY_SHARE;
        e->usage = USAGE_CONNECTABLE;
    } else {
        free(e);
        return ERROR_BAD_NETPATH;
    }
    *handle = e;
    return NO_ERROR;
}

/* Entries lie at the start of the buffer and their strings after them. */
int WNetEnumResource(void *handle, int *count, void *buffer, int *size)
{
    Enumeration *e = handle;
    NETRESOURCE *out = buffer;
    int wanted = *count < 0 ? e->count : *count, written = 0;
    size_t end = *size;
    if (e->next >= e->count) return ERROR_NO_MORE_ITEMS;
    while (written < wanted && e->next < e->count) {
        size_t length = strlen(e->names[e->next]) + 1;
        if ((written + 1) * sizeof(NETRESOURCE) + length > end) break;
        end -= length;
        char *text = (char *)buffer + end;
        memcpy(text, e->names[e->next], length);
        out[written] = (NETRESOURCE){2, 0, e->display, e->usage, NULL, text, NULL, (char *)network};
        written++;
        e->next++;
    }
    if (written == 0) {
        *size = sizeof(NETRESOURCE) + strlen(e->names[e->next]) + 1;
        return ERROR_MORE_DATA;
    }
    *count = written;
    return NO_ERROR;
}

int WNetCloseEnum(void *handle)
{
    free(handle);
    return NO_ERROR;
}

int WNetGetLastError(int *error, char *text, int text_size, char *provider, int provider_size)
{
    *error = 0;
    if (text_size > 0) text[0] = 0;
    if (provider_size > 0) provider[0] = 0;
    return NO_ERROR;
}
