/* Stand-in for msi.dll (Windows Installer, a host program that is not rebuilt here). Mono loads it for msi.dll on
 * other systems through the dllmap in SyvoRix.dll.config. It holds only the msi.dll functions CiceApp calls: the
 * database and its tables are read through Debian's libmsi, and an installation puts the package's files into
 * INSTALLDIR through msiextract. Failures come back as Windows Installer's return codes and, where Windows
 * Installer would show one, as an error message to the external UI handler. Strings are UTF-16, as msi.dll's W
 * functions take them; in paths, backslashes become slashes. */
#include <libmsi.h>
#include <glib.h>
#include <glib/gstdio.h>
#include <stdint.h>
#include <string.h>

typedef uint32_t MSIHANDLE;
typedef int (*INSTALLUI_HANDLERW)(void *context, unsigned int type, const gunichar2 *message);

enum { ERROR_SUCCESS = 0, ERROR_INVALID_HANDLE = 6, ERROR_INVALID_PARAMETER = 87, ERROR_MORE_DATA = 234,
       ERROR_NO_MORE_ITEMS = 259, ERROR_BAD_QUERY_SYNTAX = 1615, ERROR_INSTALL_FAILURE = 1603,
       ERROR_OPEN_FAILED = 110, ERROR_INSTALL_PACKAGE_INVALID = 1620 };
#define INSTALLMESSAGE_ERROR 0x01000000u
#define MB_OK 0u
#define MB_ICONERROR 0x10u

static GPtrArray *handles;
static INSTALLUI_HANDLERW ui_handler;
static unsigned int ui_filter;
static void *ui_context;

static MSIHANDLE new_handle(gpointer object)
{
    if (!handles)
        handles = g_ptr_array_new();
    g_ptr_array_add(handles, object);
    return handles->len;
}

static gpointer get_handle(MSIHANDLE h)
{
    return (handles && h > 0 && h <= handles->len) ? g_ptr_array_index(handles, h - 1) : NULL;
}

static gchar *utf8(const gunichar2 *s)
{
    return s ? g_utf16_to_utf8(s, -1, NULL, NULL, NULL) : NULL;
}

/* A Windows path as this system writes it: backslashes become slashes. */
static gchar *path_utf8(const gunichar2 *s)
{
    gchar *path = utf8(s);
    return path ? g_strdelimit(path, "\\", '/') : NULL;
}

unsigned int MsiCloseHandle(MSIHANDLE h)
{
    gpointer object = get_handle(h);
    if (!object)
        return ERROR_INVALID_HANDLE;
    g_object_unref(object);
    g_ptr_array_index(handles, h - 1) = NULL;
    return ERROR_SUCCESS;
}

unsigned int MsiOpenDatabaseW(const gunichar2 *path, const gunichar2 *persist, MSIHANDLE *database)
{
    gchar *file = path_utf8(path);
    LibmsiDatabase *db = libmsi_database_new(file, LIBMSI_DB_FLAGS_READONLY, NULL, NULL);
    g_free(file);
    if (!db)
        return ERROR_OPEN_FAILED;
    *database = new_handle(db);
    return ERROR_SUCCESS;
}

unsigned int MsiDatabaseOpenViewW(MSIHANDLE database, const gunichar2 *sql, MSIHANDLE *view)
{
    LibmsiDatabase *db = get_handle(database);
    if (!db)
        return ERROR_INVALID_HANDLE;
    gchar *text = utf8(sql);
    LibmsiQuery *query = libmsi_query_new(db, text, NULL);
    g_free(text);
    if (!query)
        return ERROR_BAD_QUERY_SYNTAX;
    *view = new_handle(query);
    return ERROR_SUCCESS;
}

unsigned int MsiViewExecute(MSIHANDLE view, MSIHANDLE record)
{
    LibmsiQuery *query = get_handle(view);
    if (!query)
        return ERROR_INVALID_HANDLE;
    return libmsi_query_execute(query, get_handle(record), NULL) ? ERROR_SUCCESS : ERROR_INVALID_PARAMETER;
}

unsigned int MsiViewFetch(MSIHANDLE view, MSIHANDLE *record)
{
    LibmsiQuery *query = get_handle(view);
    if (!query)
        return ERROR_INVALID_HANDLE;
    LibmsiRecord *rec = libmsi_query_fetch(query, NULL);
    if (!rec)
        return ERROR_NO_MORE_ITEMS;
    *record = new_handle(rec);
    return ERROR_SUCCESS;
}

/* *length is the buffer's size in characters on entry and the string's length, without its end, on return. */
unsigned int MsiRecordGetStringW(MSIHANDLE record, unsigned int field, gunichar2 *buffer, uint32_t *length)
{
    LibmsiRecord *rec = get_handle(record);
    if (!rec)
        return ERROR_INVALID_HANDLE;
    gchar *value = libmsi_record_get_string(rec, field);
    glong count = 0;
    gunichar2 *wide = g_utf8_to_utf16(value ? value : "", -1, NULL, &count, NULL);
    unsigned int result = ERROR_SUCCESS;
    if (!buffer || *length <= (uint32_t)count)
        result = ERROR_MORE_DATA;
    else
        memcpy(buffer, wide, (count + 1) * sizeof(gunichar2));
    *length = count;
    g_free(wide);
    g_free(value);
    return result;
}

int MsiSetInternalUI(int level, void *window)
{
    return 1; /* INSTALLUILEVEL_NOCHANGE: this stand-in has no UI of its own */
}

INSTALLUI_HANDLERW MsiSetExternalUIW(INSTALLUI_HANDLERW handler, unsigned int filter, void *context)
{
    INSTALLUI_HANDLERW previous = ui_handler;
    ui_handler = handler;
    ui_filter = filter;
    ui_context = context;
    return previous;
}

static unsigned int install_error(const gchar *message)
{
    if (ui_handler && (ui_filter & (1u << (INSTALLMESSAGE_ERROR >> 24)))) {
        gunichar2 *wide = g_utf8_to_utf16(message, -1, NULL, NULL, NULL);
        ui_handler(ui_context, INSTALLMESSAGE_ERROR | MB_OK | MB_ICONERROR, wide);
        g_free(wide);
    }
    return ERROR_INSTALL_FAILURE;
}

/* The path msiextract gives the directory below the folder it names itself (a child of TARGETDIR): the DefaultDir
 * names (target, long form) on the way up. */
static gchar *directory_path(LibmsiDatabase *db, const gchar *directory)
{
    gchar *path = g_strdup(""), *id = g_strdup(directory);
    while (id) {
        LibmsiQuery *query = libmsi_query_new(db, "SELECT `Directory_Parent`, `DefaultDir` FROM `Directory` WHERE `Directory` = ?", NULL);
        LibmsiRecord *key = libmsi_record_new(1);
        libmsi_record_set_string(key, 1, id);
        LibmsiRecord *row = (query && libmsi_query_execute(query, key, NULL)) ? libmsi_query_fetch(query, NULL) : NULL;
        g_free(id);
        id = row ? libmsi_record_get_string(row, 1) : NULL;
        if (id && *id && strcmp(id, "TARGETDIR") != 0) {
            gchar *name = libmsi_record_get_string(row, 2);
            gchar **target = g_strsplit(name, ":", 2);
            gchar *longName = strchr(target[0], '|') ? strchr(target[0], '|') + 1 : target[0];
            gchar *joined = strcmp(longName, ".") ? g_build_filename(longName, path, NULL) : g_strdup(path);
            g_free(path);
            path = joined;
            g_strfreev(target);
            g_free(name);
        } else {
            g_free(id);
            id = NULL;
        }
        if (row)
            g_object_unref(row);
        g_object_unref(key);
        if (query)
            g_object_unref(query);
    }
    return path;
}

/* Takes INSTALLDIR="..." (or INSTALLDIR=...) from the command line. */
static gchar *install_dir(const gchar *commandLine)
{
    const gchar *start = commandLine ? strstr(commandLine, "INSTALLDIR=") : NULL;
    if (!start)
        return NULL;
    start += strlen("INSTALLDIR=");
    const gchar *end = (*start == '"') ? strchr(++start, '"') : strchr(start, ' ');
    return end ? g_strndup(start, end - start) : g_strdup(start);
}

unsigned int MsiInstallProductW(const gunichar2 *packagePath, const gunichar2 *commandLine)
{
    gchar *package = path_utf8(packagePath), *line = path_utf8(commandLine), *target = install_dir(line);
    g_free(line);
    LibmsiDatabase *db = package ? libmsi_database_new(package, LIBMSI_DB_FLAGS_READONLY, NULL, NULL) : NULL;
    unsigned int result = ERROR_SUCCESS;
    if (!db) {
        result = ERROR_INSTALL_PACKAGE_INVALID;
    } else if (!target) {
        result = install_error("Error 2727. The directory entry 'INSTALLDIR' does not exist.");
    } else {
        gchar *temp = g_dir_make_tmp("msi-XXXXXX", NULL), *relative = directory_path(db, "INSTALLDIR");
        gchar *extract[] = { "msiextract", "-C", temp, package, NULL };
        gint status = 1;
        if (!g_spawn_sync(NULL, extract, NULL, G_SPAWN_SEARCH_PATH | G_SPAWN_STDOUT_TO_DEV_NULL, NULL, NULL, NULL, NULL, &status, NULL) || status != 0) {
            result = install_error("Error 1335. The cabinet file required for this installation is corrupt and cannot be used.");
        } else {
            /* msiextract names the standard folder itself: the directory lies right below the folder or one level down */
            gchar *source = g_build_filename(temp, relative, NULL);
            GDir *dir = g_dir_open(temp, 0, NULL);
            const gchar *child;
            while (!g_file_test(source, G_FILE_TEST_IS_DIR) && dir && (child = g_dir_read_name(dir))) {
                g_free(source);
                source = g_build_filename(temp, child, relative, NULL);
            }
            if (dir)
                g_dir_close(dir);
            gchar *from = g_build_filename(source, ".", NULL);
            gchar *copy[] = { "cp", "-a", from, target, NULL }, *executable[] = { "chmod", "-R", "a+x", target, NULL };
            g_mkdir_with_parents(target, 0755);
            if (!g_file_test(source, G_FILE_TEST_IS_DIR)
                || !g_spawn_sync(NULL, copy, NULL, G_SPAWN_SEARCH_PATH, NULL, NULL, NULL, NULL, &status, NULL) || status != 0
                /* any file can be run on Windows: the installed ones are marked executable */
                || !g_spawn_sync(NULL, executable, NULL, G_SPAWN_SEARCH_PATH, NULL, NULL, NULL, NULL, &status, NULL) || status != 0) {
                gchar *message = g_strdup_printf("Error 1310. Error writing to file: %s.", target);
                result = install_error(message);
                g_free(message);
            }
            g_free(from);
            g_free(source);
        }
        gchar *remove[] = { "rm", "-rf", temp, NULL };
        g_spawn_sync(NULL, remove, NULL, G_SPAWN_SEARCH_PATH, NULL, NULL, NULL, NULL, NULL, NULL);
        g_free(relative);
        g_free(temp);
    }
    if (db)
        g_object_unref(db);
    g_free(target);
    g_free(package);
    return result;
}
