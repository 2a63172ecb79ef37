/*
 * Stand-in for Windows' WinVerifyTrust (wintrust.dll), built with gcc into libwintrust.so and
 * found by ImzaKontrol's DllImport through LD_LIBRARY_PATH. It reads the PE file that the
 * WINTRUST_FILE_INFO names and answers 0 when the security directory holds a PKCS#7
 * WIN_CERTIFICATE that lies inside the file, TRUST_E_NOSIGNATURE (0x800B0100) otherwise
 * (unsigned, not a PE, or cut short). The chain itself is not checked.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define TRUST_E_NOSIGNATURE ((int32_t)0x800B0100)

struct wintrust_file_info { uint32_t cbStruct; const uint16_t *pcwszFilePath; void *hFile; void *pgKnownSubject; };
struct wintrust_data {
    uint32_t cbStruct; void *pPolicyCallbackData; void *pSIPClientData; uint32_t dwUIChoice;
    uint32_t fdwRevocationChecks; uint32_t dwUnionChoice; struct wintrust_file_info *pFile;
};

/* UTF-16 path (as Mono marshals LPWStr) to UTF-8. */
static void utf8_yol(const uint16_t *w, char *out, size_t max)
{
    size_t n = 0;
    for (; *w && n + 4 < max; w++) {
        uint32_t c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (w[1] - 0xDC00); w++; }
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | (c >> 6); out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | (c >> 12); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | (c >> 18); out[n++] = 0x80 | ((c >> 12) & 0x3F); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

static int oku(FILE *f, long konum, void *hedef, size_t boyut)
{
    return fseek(f, konum, SEEK_SET) == 0 && fread(hedef, 1, boyut, f) == boyut;
}

int32_t WinVerifyTrust(void *hwnd, void *action, struct wintrust_data *data)
{
    char yol[4096];
    (void)hwnd; (void)action;
    if (!data || !data->pFile || !data->pFile->pcwszFilePath) return TRUST_E_NOSIGNATURE;
    utf8_yol(data->pFile->pcwszFilePath, yol, sizeof yol);
    FILE *f = fopen(yol, "rb");
    if (!f) return TRUST_E_NOSIGNATURE;
    int32_t sonuc = TRUST_E_NOSIGNATURE;
    uint32_t pe, imza, dizinKonum, dizinBoyut, sertUzunluk;
    uint16_t sihir, sertTur;
    fseek(f, 0, SEEK_END);
    long dosyaBoyutu = ftell(f);
    if (oku(f, 0x3C, &pe, 4) && oku(f, pe, &imza, 4) && imza == 0x00004550 && oku(f, pe + 24, &sihir, 2)) {
        /* Data directory 4 (security) follows the optional header's fixed part. */
        long dizin = pe + 24 + (sihir == 0x20B ? 112 : 96) + 4 * 8;
        if ((sihir == 0x10B || sihir == 0x20B) && oku(f, dizin, &dizinKonum, 4) && oku(f, dizin + 4, &dizinBoyut, 4)
            && dizinKonum > 0 && dizinBoyut >= 8 && (long)dizinKonum + (long)dizinBoyut <= dosyaBoyutu
            && oku(f, dizinKonum, &sertUzunluk, 4) && oku(f, dizinKonum + 6, &sertTur, 2)
            && sertUzunluk > 8 && sertUzunluk <= dizinBoyut && sertTur == 2 /* WIN_CERT_TYPE_PKCS_SIGNED_DATA */)
            sonuc = 0;
    }
    fclose(f);
    return sonuc;
}
