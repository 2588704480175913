/* Stand-in for Windows' wintrust.dll: WinVerifyTrust hands the Authenticode check of a file on to
 * osslsigncode, trusting the certificates in $WINTRUST_CAFILE when it is set, else the machine's
 * trusted roots, as Windows trusts its own store. */
#include <stdint.h>
#include <stdlib.h>
#include <fcntl.h>
#include <unistd.h>
#include <sys/wait.h>

/* Laid out as FileInfoStruct and TrustData in src/Shared/Trust.cs. */
typedef struct
{
    uint32_t cbStruct;
    const uint16_t *pcwszFilePath;
    void *hFile;
    void *pgKnownSubject;
} FileInfo;

typedef struct
{
    uint32_t cbStruct;
    void *pPolicyCallbackData;
    void *pSIPClientData;
    uint32_t dwUIChoice;
    uint32_t fdwRevocationChecks;
    uint32_t dwUnionChoice;
    FileInfo *pFile;
    uint32_t dwStateAction;
    void *hWVTStateData;
    void *pwszURLReference;
    uint32_t dwProvFlags;
    uint32_t dwUIContext;
    void *pSignatureSettings;
} TrustData;

#define TRUST_E_FAIL ((int32_t)0x800B010B)

/* UTF-16 to UTF-8, joining surrogate pairs; the caller frees the result. */
static char *utf8(const uint16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *o = out;
    for (size_t i = 0; i < n; i++)
    {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 0x3F); *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    return out;
}

int32_t WinVerifyTrust(void *hwnd, void *action, TrustData *data)
{
    char *path = utf8(data->pFile->pcwszFilePath);
    char *ca = getenv("WINTRUST_CAFILE");
    char *args[] = { "osslsigncode", "verify", "-in", path, ca ? "-CAfile" : NULL, ca, NULL };
    int status = -1;
    pid_t pid = fork();
    if (pid == 0)
    {
        int null = open("/dev/null", O_WRONLY);
        dup2(null, 1);
        dup2(null, 2);
        execvp(args[0], args);
        _exit(127);
    }
    if (pid > 0) waitpid(pid, &status, 0);
    free(path);
    return WIFEXITED(status) && WEXITSTATUS(status) == 0 ? 0 : TRUST_E_FAIL;
}
