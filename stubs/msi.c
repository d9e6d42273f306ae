/* Stand-in for Windows Installer's msi.dll, off Windows: it installs nothing. It keeps the UI level and the
   records of a session's log, finds each installed product as its cached package {ProductCode}.msi in the
   folder that MSI_PACKAGE_CACHE names, and prints one line "msi: ..." on standard output for each thing it
   does. It also holds kernel32's FormatMessageW, which DTF calls to word an error code. */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define SAY(format, ...) (printf("msi: " format "\n", __VA_ARGS__), fflush(stdout))
#define RECORD_BASE 0x1000
#define RECORD_COUNT 64

typedef uint16_t wchar16;

static unsigned ui_level = 1;
static struct { int used; unsigned fields; char *text; } records[RECORD_COUNT];

/* Converts text between the character sets named; returns the bytes written. */
static size_t convert(const char *to, const char *from, const void *in, size_t in_bytes, void *out, size_t out_bytes)
{
    iconv_t cd = iconv_open(to, from);
    char *source = (char *)in, *target = out;
    iconv(cd, &source, &in_bytes, &target, &out_bytes);
    iconv_close(cd);
    return target - (char *)out;
}

static char *utf8(const wchar16 *text)
{
    size_t length = 0;
    while (text[length]) length++;
    char *result = calloc(4 * length + 1, 1);
    convert("UTF-8", "UTF-16LE", text, 2 * length, result, 4 * length);
    return result;
}

static int record_index(int handle)
{
    int index = handle - RECORD_BASE;
    return index >= 0 && index < RECORD_COUNT && records[index].used ? index : -1;
}

int MsiJoinTransaction(int transaction, int attributes, void **change_of_owner_event)
{
    if (transaction == 0) return 6; /* ERROR_INVALID_HANDLE */
    *change_of_owner_event = NULL;
    SAY("joined transaction %d", transaction);
    return 0;
}

int MsiEndTransaction(int state)
{
    SAY("transaction %s", state == 1 ? "committed" : "rolled back");
    return 0;
}

unsigned MsiSetInternalUI(unsigned level, void **window)
{
    unsigned previous = ui_level;
    ui_level = level;
    SAY("UI level 0x%x", level);
    return previous;
}

int MsiInstallProductW(const wchar16 *package, const wchar16 *command_line)
{
    char *path = utf8(package), *properties = utf8(command_line);
    FILE *file = fopen(path, "rb");
    if (file) {
        fclose(file);
        SAY("installed %s with [%s], UI level 0x%x", path, properties, ui_level);
    } else {
        SAY("cannot open package %s", path);
    }
    free(path);
    free(properties);
    return file ? 0 : 1619; /* ERROR_INSTALL_PACKAGE_OPEN_FAILED */
}

int MsiGetProductInfoW(const wchar16 *product, const wchar16 *property, wchar16 *value, int *length)
{
    char *code = utf8(product), *name = utf8(property), path[4096] = "";
    const char *cache = getenv("MSI_PACKAGE_CACHE");
    int result = 0;
    if (cache) snprintf(path, sizeof path, "%s/%s.msi", cache, code);
    if (strcmp(name, "LocalPackage")) {
        result = 1608; /* ERROR_UNKNOWN_PROPERTY */
    } else if (!cache || access(path, F_OK)) {
        result = 1605; /* ERROR_UNKNOWN_PRODUCT */
    } else {
        wchar16 wide[4096];
        int wide_length = convert("UTF-16LE", "UTF-8", path, strlen(path), wide, sizeof wide) / 2;
        if (wide_length >= *length) {
            result = 234; /* ERROR_MORE_DATA */
        } else {
            memcpy(value, wide, 2 * wide_length);
            value[wide_length] = 0;
        }
        *length = wide_length;
    }
    if (result) SAY("no %s for product %s (error %d)", name, code, result);
    else SAY("%s of product %s is %s", name, code, path);
    free(code);
    free(name);
    return result;
}

int MsiCreateRecord(unsigned fields)
{
    for (int index = 0; index < RECORD_COUNT; index++) {
        if (!records[index].used) {
            records[index].used = 1;
            records[index].fields = fields;
            return RECORD_BASE + index;
        }
    }
    return 0;
}

/* Only field 0, the text that a message shows, is kept. */
int MsiRecordSetStringW(int record, unsigned field, const wchar16 *value)
{
    int index = record_index(record);
    if (index < 0) return 6; /* ERROR_INVALID_HANDLE */
    if (field > records[index].fields) return 87; /* ERROR_INVALID_PARAMETER */
    if (field == 0) {
        free(records[index].text);
        records[index].text = value ? utf8(value) : NULL;
    }
    return 0;
}

int MsiRecordGetFieldCount(int record)
{
    int index = record_index(record);
    return index < 0 ? -1 : (int)records[index].fields;
}

int MsiCloseHandle(int handle)
{
    int index = record_index(handle);
    if (index >= 0) {
        free(records[index].text);
        records[index].text = NULL;
        records[index].used = 0;
    }
    return 0;
}

int MsiProcessMessage(int session, unsigned type, int record)
{
    int index = record_index(record);
    if (index < 0) return -1;
    SAY("session %d message 0x%08x: %s", session, type, records[index].text ? records[index].text : "");
    return 1; /* IDOK */
}

int MsiGetLastErrorRecord(void)
{
    return 0;
}

unsigned FormatMessageW(unsigned flags, const void *source, unsigned message, unsigned language, wchar16 *buffer, unsigned size, void *arguments)
{
    return 0;
}
