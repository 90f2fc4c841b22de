/*
 * Stand-in for the Windows credential manager (advapi32.dll) on machines without it: CredWrite,
 * CredRead, CredFree and CredDelete as CredentialStore declares them (UTF-16 strings, the 64-bit
 * CREDENTIAL layout), keeping each generic credential in a file named after its target under
 * $CREDENTIAL_STORE_DIR (default: $HOME/.credential-store).
 * Build: gcc -shared -fPIC -o advapi32.dll advapi32.c
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef uint16_t WCHAR;

typedef struct {
    uint32_t Flags;
    uint32_t Type;
    WCHAR *TargetName;
    WCHAR *Comment;
    int64_t LastWritten;
    uint32_t CredentialBlobSize;
    uint8_t *CredentialBlob;
    uint32_t Persist;
    uint32_t AttributeCount;
    void *Attributes;
    WCHAR *TargetAlias;
    WCHAR *UserName;
} CREDENTIAL;

static size_t wide_length(const WCHAR *text) {
    size_t n = 0;
    while (text && text[n]) n++;
    return n;
}

/* The file for a target: its UTF-16 code units as hex, so any target makes a valid file name. */
static int credential_path(const WCHAR *target, uint32_t type, char *path, size_t size) {
    const char *dir = getenv("CREDENTIAL_STORE_DIR");
    char fallback[4096];
    if (!dir || !*dir) {
        const char *home = getenv("HOME");
        snprintf(fallback, sizeof fallback, "%s/.credential-store", home ? home : ".");
        dir = fallback;
    }
    mkdir(dir, 0700);
    int used = snprintf(path, size, "%s/%u-", dir, type);
    for (size_t i = 0; i < wide_length(target) && used + 5 < (int)size; i++)
        used += snprintf(path + used, size - used, "%04x", target[i]);
    return used + 5 < (int)size;
}

/* File layout: blob size, blob, user name length (code units), user name. */
int CredWrite(const CREDENTIAL *credential, uint32_t flags) {
    (void)flags;
    char path[8192];
    if (!credential || !credential->TargetName || !credential_path(credential->TargetName, credential->Type, path, sizeof path))
        return 0;
    FILE *file = fopen(path, "wb");
    if (!file) return 0;
    uint32_t user_length = (uint32_t)wide_length(credential->UserName);
    int ok = fwrite(&credential->CredentialBlobSize, 4, 1, file) == 1
        && (credential->CredentialBlobSize == 0
            || fwrite(credential->CredentialBlob, 1, credential->CredentialBlobSize, file) == credential->CredentialBlobSize)
        && fwrite(&user_length, 4, 1, file) == 1
        && (user_length == 0 || fwrite(credential->UserName, 2, user_length, file) == user_length);
    return fclose(file) == 0 && ok;
}

/* One allocation holds the structure and the strings and blob it points to, so CredFree frees all. */
int CredRead(const WCHAR *target, uint32_t type, uint32_t flags, CREDENTIAL **credential) {
    (void)flags;
    char path[8192];
    *credential = NULL;
    if (!target || !credential_path(target, type, path, sizeof path)) return 0;
    FILE *file = fopen(path, "rb");
    if (!file) return 0;
    uint32_t blob_size = 0, user_length = 0;
    size_t target_length = wide_length(target);
    CREDENTIAL *result = NULL;
    if (fread(&blob_size, 4, 1, file) != 1) goto done;
    result = calloc(1, sizeof(CREDENTIAL) + (target_length + 1) * 2 + blob_size + 4 * 1024 * 2 + 2);
    if (!result) goto done;
    uint8_t *cursor = (uint8_t *)(result + 1);
    result->Type = type;
    result->TargetName = (WCHAR *)cursor;
    memcpy(cursor, target, target_length * 2);
    cursor += (target_length + 1) * 2;
    result->CredentialBlobSize = blob_size;
    result->CredentialBlob = blob_size ? cursor : NULL;
    if (blob_size && fread(cursor, 1, blob_size, file) != blob_size) goto fail;
    cursor += blob_size;
    if (fread(&user_length, 4, 1, file) != 1 || user_length > 4 * 1024) goto fail;
    result->UserName = (WCHAR *)cursor;
    if (user_length && fread(cursor, 2, user_length, file) != user_length) goto fail;
    *credential = result;
    result = NULL;
    goto done;
fail:
    free(result);
    result = NULL;
done:
    fclose(file);
    return *credential != NULL;
}

int CredFree(void *buffer) {
    free(buffer);
    return 1;
}

int CredDelete(const WCHAR *target, uint32_t type, uint32_t flags) {
    (void)flags;
    char path[8192];
    return target && credential_path(target, type, path, sizeof path) && remove(path) == 0;
}
