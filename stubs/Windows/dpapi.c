/* Stand-in for Windows' DPAPI (crypt32.dll) and LocalFree (kernel32.dll), which don't exist on
 * Linux: only the three functions PortalCookies calls, with their Windows signatures. It does not
 * encrypt: protect wraps the bytes with a marker and the current user's id, and unprotect gives
 * them back only to that same user. */
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct { unsigned int cbData; unsigned char *pbData; } DATA_BLOB;
static const char marker[8] = "DPAPISTB";

int CryptProtectData(DATA_BLOB *in, const void *description, DATA_BLOB *entropy, void *reserved, void *prompt, unsigned int flags, DATA_BLOB *out)
{
    unsigned int user = (unsigned int)getuid();
    out->pbData = malloc(sizeof marker + sizeof user + in->cbData);
    if (!out->pbData) return 0;
    memcpy(out->pbData, marker, sizeof marker);
    memcpy(out->pbData + sizeof marker, &user, sizeof user);
    memcpy(out->pbData + sizeof marker + sizeof user, in->pbData, in->cbData);
    out->cbData = sizeof marker + sizeof user + in->cbData;
    return 1;
}

int CryptUnprotectData(DATA_BLOB *in, void **description, DATA_BLOB *entropy, void *reserved, void *prompt, unsigned int flags, DATA_BLOB *out)
{
    unsigned int user = (unsigned int)getuid(), owner;
    size_t head = sizeof marker + sizeof user;
    if (in->cbData < head || memcmp(in->pbData, marker, sizeof marker) != 0) return 0;
    memcpy(&owner, in->pbData + sizeof marker, sizeof owner);
    if (owner != user) return 0;
    out->pbData = malloc(in->cbData - head + 1);
    if (!out->pbData) return 0;
    memcpy(out->pbData, in->pbData + head, in->cbData - head);
    out->cbData = in->cbData - head;
    return 1;
}

void *LocalFree(void *memory)
{
    free(memory);
    return NULL;
}
