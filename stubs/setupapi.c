/* Stand-in for Windows' setupapi.dll, built as libsetupapi.so: SetupCopyOEMInf only, as
 * CustomInstaller declares it. The driver store is the folder INF under the folder that the
 * environment variable WINDIR names. Strings are UTF-16 (CharSet.Unicode); BOOL is a 4-byte int.
 * On failure it leaves errno set and returns FALSE. */
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <iconv.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

/* Converts between UTF-16 and UTF-8; returns the bytes written, or -1 with errno set. */
static int convert(const char *to, const char *from, const char *in, size_t in_len, char *out, size_t out_len)
{
    iconv_t cd = iconv_open(to, from);
    if (cd == (iconv_t)-1)
        return -1;
    char *inp = (char *)in, *outp = out;
    size_t left = out_len;
    size_t r = iconv(cd, &inp, &in_len, &outp, &left);
    iconv_close(cd);
    return r == (size_t)-1 ? -1 : (int)(out_len - left);
}

/* Reads a whole file into a new buffer; returns NULL with errno set. */
static char *read_all(const char *path, size_t *len)
{
    FILE *f = fopen(path, "rb");
    if (!f)
        return NULL;
    char *data = NULL;
    size_t cap = 0, n;
    *len = 0;
    do {
        if (*len == cap && !(data = realloc(data, cap = cap * 2 + 4096)))
            break;
        n = fread(data + *len, 1, cap - *len, f);
        *len += n;
    } while (n > 0);
    if (ferror(f)) {
        free(data);
        data = NULL;
    }
    fclose(f);
    return data;
}

/* Finds an INF in the store with the same content; returns 1 and its name in found. */
static int find_same(const char *store, const char *data, size_t len, char *found)
{
    DIR *dir = opendir(store);
    struct dirent *e;
    int same = 0;
    while (dir && !same && (e = readdir(dir))) {
        size_t n = strlen(e->d_name), other_len;
        if (n < 4 || strcasecmp(e->d_name + n - 4, ".inf"))
            continue;
        snprintf(found, PATH_MAX, "%s/%s", store, e->d_name);
        char *other = read_all(found, &other_len);
        same = other && other_len == len && !memcmp(other, data, len);
        free(other);
    }
    if (dir)
        closedir(dir);
    return same;
}

int SetupCopyOEMInf(const uint16_t *SourceInfFileName, const uint16_t *OEMSourceMediaLocation,
    int OEMSourceMediaType, int CopyStyle, uint16_t *DestinationInfFileName,
    int DestinationInfFileNameSize, int *RequiredSize, uint16_t *DestinationInfFileNameComponent)
{
    char source[PATH_MAX], store[PATH_MAX], dest[PATH_MAX];
    size_t source_units = 0, len;
    while (SourceInfFileName[source_units])
        source_units++;
    int n = convert("UTF-8", "UTF-16LE", (const char *)SourceInfFileName, source_units * 2, source, PATH_MAX - 1);
    if (n < 0)
        return 0;
    source[n] = 0;

    const char *windir = getenv("WINDIR");
    if (!windir) {
        errno = ENOENT;
        return 0;
    }
    snprintf(dest, PATH_MAX, "%s/INF", windir);
    if (!realpath(dest, store))
        return 0;

    char *data = read_all(source, &len);
    if (!data)
        return 0;
    int ok = 1;
    if (!find_same(store, data, len, dest)) {
        int fd = -1;
        for (int i = 0; fd < 0; i++) {
            snprintf(dest, PATH_MAX, "%s/oem%d.inf", store, i);
            fd = open(dest, O_WRONLY | O_CREAT | O_EXCL, 0644);
            if (fd < 0 && errno != EEXIST)
                break;
        }
        ok = fd >= 0 && write(fd, data, len) == (ssize_t)len;
        if (fd >= 0 && (close(fd) != 0 || !ok)) {
            ok = 0;
            unlink(dest);
        }
    }
    free(data);
    if (!ok)
        return 0;

    uint16_t wide[PATH_MAX];
    n = convert("UTF-16LE", "UTF-8", dest, strlen(dest), (char *)wide, sizeof wide - 2);
    if (n < 0)
        return 0;
    *RequiredSize = n / 2 + 1;
    if (DestinationInfFileNameSize < n / 2 + 1) {
        errno = ERANGE;
        return 0;
    }
    memcpy(DestinationInfFileName, wide, n);
    DestinationInfFileName[n / 2] = 0;
    return 1;
}
