/*
 * Stand-in for Featherclip's native core (core.dll). The real core holds the capture engine and
 * the licence and update checks; this stand-in exports only the five functions that CoreNative
 * declares, so that the managed licence and update code runs on this machine.
 *
 * - The update check is real: SHA-256 and Ed25519 through OpenSSL's libcrypto, against the
 *   stand-in's own update key (update_private.pem beside this file; its public half is below).
 *   Built with -DFEATHERCLIP_NO_UPDATE_KEY, the core has no key and answers PlaceholderKey.
 * - The licence check stays in force: this stand-in holds no licence key, so it never answers Ok
 *   or Expired. Text of a key's form gets BadSignature, anything else Malformed.
 *
 * Build (Linux): gcc -shared -fPIC -o core.dll core.c -lcrypto [-DFEATHERCLIP_VERSION='"1.2.3"']
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/evp.h>

#ifndef FEATHERCLIP_VERSION
#define FEATHERCLIP_VERSION "1.0.0"
#endif

/* The codes of FeatherclipUpdateVerify and FeatherclipLicenseResult in CoreNative.cs. */
enum { VERIFY_OK = 0, VERIFY_FILE_UNREADABLE, VERIFY_PLACEHOLDER_KEY, VERIFY_BAD_ARGUMENTS, VERIFY_BAD_SIGNATURE };
enum { LICENSE_OK = 0, LICENSE_MALFORMED, LICENSE_BAD_SIGNATURE, LICENSE_EXPIRED };

#define SIGNATURE_BYTES 64
#define SHA256_HEX_CAPACITY 65

#ifndef FEATHERCLIP_NO_UPDATE_KEY
/* Raw Ed25519 public key of update_private.pem. */
static const unsigned char update_public_key[32] = {
    0x66, 0xdd, 0x1b, 0xc8, 0xb2, 0x40, 0xd1, 0xa8, 0x67, 0xb0, 0x50, 0x16,
    0xf2, 0x64, 0xe3, 0x97, 0x42, 0x85, 0x1c, 0xb2, 0x50, 0xb8, 0x18, 0x62,
    0xae, 0x59, 0xee, 0xcf, 0x81, 0x06, 0x01, 0xc7
};
#endif

static int licensed;

const char *Featherclip_GetAppVersion(void)
{
    return FEATHERCLIP_VERSION;
}

/* Reads the whole file into a new buffer; NULL when it can't be read. */
static unsigned char *read_file(const char *path, size_t *length)
{
    FILE *file = fopen(path, "rb");
    if (!file)
        return NULL;
    unsigned char *data = NULL;
    size_t size = 0, capacity = 0, n;
    do {
        if (size == capacity) {
            capacity = capacity ? capacity * 2 : 65536;
            unsigned char *grown = realloc(data, capacity);
            if (!grown) {
                free(data);
                fclose(file);
                return NULL;
            }
            data = grown;
        }
        n = fread(data + size, 1, capacity - size, file);
        size += n;
    } while (n > 0);
    int failed = ferror(file);
    fclose(file);
    if (failed) {
        free(data);
        return NULL;
    }
    *length = size;
    return data;
}

int Featherclip_VerifyUpdateArtifact(const char *path, const unsigned char *signature, int signature_length,
                                     char *sha256_hex, int sha256_hex_capacity)
{
    if (!path || !signature || signature_length != SIGNATURE_BYTES || !sha256_hex
        || sha256_hex_capacity < SHA256_HEX_CAPACITY)
        return VERIFY_BAD_ARGUMENTS;

    size_t length = 0;
    unsigned char *data = read_file(path, &length);
    if (!data)
        return VERIFY_FILE_UNREADABLE;

    unsigned char digest[32];
    EVP_Digest(data, length, digest, NULL, EVP_sha256(), NULL);
    for (int i = 0; i < 32; i++)
        sprintf(sha256_hex + 2 * i, "%02x", digest[i]);

#ifdef FEATHERCLIP_NO_UPDATE_KEY
    free(data);
    return VERIFY_PLACEHOLDER_KEY;
#else
    EVP_PKEY *key = EVP_PKEY_new_raw_public_key(EVP_PKEY_ED25519, NULL, update_public_key, sizeof update_public_key);
    EVP_MD_CTX *context = EVP_MD_CTX_new();
    int valid = key && context
        && EVP_DigestVerifyInit(context, NULL, NULL, NULL, key) == 1
        && EVP_DigestVerify(context, signature, SIGNATURE_BYTES, data, length) == 1;
    EVP_MD_CTX_free(context);
    EVP_PKEY_free(key);
    free(data);
    return valid ? VERIFY_OK : VERIFY_BAD_SIGNATURE;
#endif
}

/* A key's form: three dot-separated parts of Base64url characters, the first being the key id. */
static int is_key_form(const char *text, size_t *id_length)
{
    int parts = 1;
    size_t part_length = 0;
    *id_length = 0;
    for (const char *c = text; *c; c++) {
        if (*c == '.') {
            if (part_length == 0)
                return 0;
            if (parts == 1)
                *id_length = part_length;
            parts++;
            part_length = 0;
        } else if (isalnum((unsigned char)*c) || *c == '-' || *c == '_') {
            part_length++;
        } else {
            return 0;
        }
    }
    return parts == 3 && part_length > 0;
}

int Featherclip_VerifyLicenseKey(const char *license_key_text, long long now_unix_seconds, char *key_id,
                                 int key_id_capacity)
{
    (void)now_unix_seconds;
    size_t id_length = 0;
    int key_form = license_key_text && is_key_form(license_key_text, &id_length);
    if (key_id && key_id_capacity > 0) {
        size_t copied = key_form && id_length < (size_t)key_id_capacity ? id_length : 0;
        if (copied > 0)
            memcpy(key_id, license_key_text, copied);
        key_id[copied] = '\0';
    }
    /* No licence key exists for this stand-in: a key of the right form can't carry a valid signature. */
    return key_form ? LICENSE_BAD_SIGNATURE : LICENSE_MALFORMED;
}

int Featherclip_GetLocalHwid(char *hwid, int hwid_capacity)
{
    if (!hwid || hwid_capacity <= 1)
        return 0;
    FILE *file = fopen("/etc/machine-id", "r");
    if (!file)
        return 0;
    int read = fgets(hwid, hwid_capacity, file) != NULL;
    fclose(file);
    if (!read)
        return 0;
    hwid[strcspn(hwid, "\r\n")] = '\0';
    return hwid[0] != '\0';
}

void Featherclip_SetLicensed(int value)
{
    licensed = value;
}
