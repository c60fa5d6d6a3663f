/* Stand-in for Windows' wintrust.dll, built as libwintrust.so (gcc -shared -fPIC): WinVerifyTrust
 * passes a file that is a PE image whose certificate table (data directory 4) is not empty, and
 * gives TRUST_E_NOSIGNATURE for any other. There is no chain check: the caller's signer check
 * stays its own. */
#include <stdint.h>
#include <stdio.h>

#define TRUST_E_NOSIGNATURE ((int32_t)0x800B0100)

typedef struct {
    uint32_t cbStruct;
    const uint16_t *pcwszFilePath;
    void *hFile;
    void *pgKnownSubject;
} WinTrustFileInfo;

typedef struct {
    uint32_t cbStruct;
    void *pPolicyCallbackData;
    void *pSIPClientData;
    uint32_t dwUIChoice;
    uint32_t fdwRevocationChecks;
    uint32_t dwUnionChoice;
    WinTrustFileInfo *pFile;
} WinTrustData;

static uint32_t read32(FILE *f, long at)
{
    unsigned char b[4] = { 0 };
    if (fseek(f, at, SEEK_SET) != 0 || fread(b, 1, 4, f) != 4) { return 0; }
    return b[0] | b[1] << 8 | b[2] << 16 | (uint32_t)b[3] << 24;
}

int32_t WinVerifyTrust(void *hwnd, const void *action, WinTrustData *data)
{
    char path[4096];
    size_t n = 0;
    (void)hwnd; (void)action;
    /* The path comes as UTF-16; it is written out as UTF-8 for fopen. */
    for (const uint16_t *p = data->pFile->pcwszFilePath; *p && n + 3 < sizeof path; p++) {
        if (*p < 0x80) { path[n++] = (char)*p; }
        else if (*p < 0x800) { path[n++] = (char)(0xC0 | *p >> 6); path[n++] = (char)(0x80 | (*p & 0x3F)); }
        else { path[n++] = (char)(0xE0 | *p >> 12); path[n++] = (char)(0x80 | (*p >> 6 & 0x3F)); path[n++] = (char)(0x80 | (*p & 0x3F)); }
    }
    path[n] = 0;
    FILE *f = fopen(path, "rb");
    if (!f) { return TRUST_E_NOSIGNATURE; }
    long pe = (long)read32(f, 0x3C);
    uint32_t magic = read32(f, pe + 24) & 0xFFFF;
    /* The data directories start 96 bytes into a PE32 optional header, 112 into a PE32+ one. */
    long dirs = pe + 24 + (magic == 0x20B ? 112 : 96);
    int signed_pe = (read32(f, 0) & 0xFFFF) == 0x5A4D && read32(f, pe) == 0x4550
        && (magic == 0x10B || magic == 0x20B) && read32(f, dirs - 4) > 4 && read32(f, dirs + 4 * 8 + 4) != 0;
    fclose(f);
    return signed_pe ? 0 : TRUST_E_NOSIGNATURE;
}
