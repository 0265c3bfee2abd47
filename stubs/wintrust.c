/*
 * Stand-in for Windows' wintrust.dll (not the real one): WinVerifyTrust for the WINTRUST_DATA and
 * WINTRUST_FILE_INFO that Security.WinTrust.Interop passes, with the file path as Mono marshals
 * StringToCoTaskMemAuto on Linux, in UTF-8. It hands the file to `osslsigncode verify`, against the
 * CA file that RENBEVIA_WINTRUST_CAFILE names or else the system's trusted certificates, and
 * answers Success, FileNotSigned when the file carries no signature, or SubjectNotTrusted.
 */
#include <spawn.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

typedef struct {
    uint32_t cbStruct;
    const char *pcwszFilePath;
    void *hFile;
    const GUID *pgKnownSubject;
} WINTRUST_FILE_INFO;

typedef struct {
    uint32_t cbStruct;
    void *pPolicyCallbackData;
    void *pSIPClientData;
    uint32_t dwUIChoice;
    uint32_t fdwRevocationChecks;
    uint32_t dwUnionChoice;
    WINTRUST_FILE_INFO *pFile;
    uint32_t dwStateAction;
    void *hWVTStateData;
    const void *pwszURLReference;
    uint32_t dwProvFlags;
    uint32_t dwUIContext;
} WINTRUST_DATA;

#define SUCCESS 0
#define ACTION_UNKNOWN 0x800b0002u
#define SUBJECT_FORM_UNKNOWN 0x800b0003u
#define SUBJECT_NOT_TRUSTED 0x800b0004u
#define FILE_NOT_SIGNED 0x800b0100u
#define UNION_CHOICE_FILE 1

static const GUID WINTRUST_ACTION_GENERIC_VERIFY_V2 = { 0x00AAC56B, 0xCD44, 0x11d0, { 0x8C, 0xC2, 0x00, 0xC0, 0x4F, 0xC2, 0x95, 0xEE } };

extern char **environ;

uint32_t WinVerifyTrust(void *hwnd, const GUID *action, const WINTRUST_DATA *data)
{
    const char *cafile = getenv("RENBEVIA_WINTRUST_CAFILE");
    char *argv[] = { "osslsigncode", "verify", "-in", NULL, "-CAfile", NULL, NULL };
    char output[8192], chunk[1024];
    size_t length = 0;
    ssize_t n;
    int fds[2], status = -1;
    pid_t pid;
    posix_spawn_file_actions_t actions;

    if (!action || memcmp(action, &WINTRUST_ACTION_GENERIC_VERIFY_V2, sizeof(GUID)) != 0)
        return ACTION_UNKNOWN;
    if (!data || data->dwUnionChoice != UNION_CHOICE_FILE || !data->pFile || !data->pFile->pcwszFilePath)
        return SUBJECT_FORM_UNKNOWN;

    argv[3] = (char *)data->pFile->pcwszFilePath;
    if (cafile && *cafile)
        argv[5] = (char *)cafile;
    else
        argv[4] = NULL;

    if (pipe(fds) != 0)
        return SUBJECT_NOT_TRUSTED;
    posix_spawn_file_actions_init(&actions);
    posix_spawn_file_actions_adddup2(&actions, fds[1], 1);
    posix_spawn_file_actions_adddup2(&actions, fds[1], 2);
    posix_spawn_file_actions_addclose(&actions, fds[0]);
    if (posix_spawnp(&pid, "osslsigncode", &actions, NULL, argv, environ) != 0)
        pid = -1;
    posix_spawn_file_actions_destroy(&actions);
    close(fds[1]);
    while ((n = read(fds[0], chunk, sizeof(chunk))) > 0)
    {
        if (length + n < sizeof(output))
        {
            memcpy(output + length, chunk, n);
            length += n;
        }
    }
    output[length] = 0;
    close(fds[0]);
    if (pid < 0 || waitpid(pid, &status, 0) != pid)
        return SUBJECT_NOT_TRUSTED;

    if (WIFEXITED(status) && WEXITSTATUS(status) == 0)
        return SUCCESS;
    return strstr(output, "No signature found") ? FILE_NOT_SIGNED : SUBJECT_NOT_TRUSTED;
}
