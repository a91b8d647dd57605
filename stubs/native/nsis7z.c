/*
 * Stand-in for NSIS's nsis7z.dll plugin (7z extraction), for running under Mono on Linux.
 * Extract(archive, folder) extracts a .7z archive into folder with libarchive; 0 on success, non-zero on failure.
 * Paths come from Windows-style code: backslashes are separators, as on Windows.
 */
#include <stdlib.h>
#include <string.h>
#include <archive.h>
#include <archive_entry.h>

static char *to_unix_path(const char *path)
{
    char *copy = strdup(path);
    for (char *c = copy; *c != '\0'; c++)
    {
        if (*c == '\\')
        {
            *c = '/';
        }
    }
    return copy;
}

static int copy_data(struct archive *reader, struct archive *writer)
{
    const void *block;
    size_t size;
    la_int64_t offset;

    for (;;)
    {
        int status = archive_read_data_block(reader, &block, &size, &offset);
        if (status == ARCHIVE_EOF)
        {
            return ARCHIVE_OK;
        }
        if (status != ARCHIVE_OK)
        {
            return status;
        }
        if (archive_write_data_block(writer, block, size, offset) != ARCHIVE_OK)
        {
            return ARCHIVE_FATAL;
        }
    }
}

int Extract(const char *archive_path, const char *folder)
{
    if (archive_path == NULL || folder == NULL)
    {
        return 1;
    }

    char *source = to_unix_path(archive_path);
    char *target = to_unix_path(folder);
    struct archive *reader = archive_read_new();
    struct archive *writer = archive_write_disk_new();
    struct archive_entry *entry;
    int result = 0;

    archive_read_support_format_7zip(reader);
    archive_write_disk_set_options(writer, ARCHIVE_EXTRACT_TIME | ARCHIVE_EXTRACT_PERM);
    archive_write_disk_set_standard_lookup(writer);

    if (archive_read_open_filename(reader, source, 64 * 1024) != ARCHIVE_OK)
    {
        result = 2;
    }
    while (result == 0)
    {
        int status = archive_read_next_header(reader, &entry);
        if (status == ARCHIVE_EOF)
        {
            break;
        }
        if (status != ARCHIVE_OK)
        {
            result = 3;
            break;
        }

        char *name = to_unix_path(archive_entry_pathname(entry));
        size_t length = strlen(target) + strlen(name) + 2;
        char *destination = malloc(length);
        strcpy(destination, target);
        strcat(destination, "/");
        strcat(destination, name);
        archive_entry_set_pathname(entry, destination);
        free(destination);
        free(name);

        if (archive_write_header(writer, entry) != ARCHIVE_OK)
        {
            result = 4;
        }
        else if (archive_entry_size(entry) > 0 && copy_data(reader, writer) != ARCHIVE_OK)
        {
            result = 5;
        }
        else if (archive_write_finish_entry(writer) != ARCHIVE_OK)
        {
            result = 6;
        }
    }

    archive_read_free(reader);
    archive_write_free(writer);
    free(source);
    free(target);
    return result;
}
