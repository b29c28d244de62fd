/* Stand-in for the Windows token calls that ProcessExtensions P/Invokes (advapi32, kernel32),
 * for running TMon under Mono on Linux. Built as libadvapi32.so and libkernel32.so.
 * A process token is the real uid of the user who runs the calling process (Mono's process
 * handles carry no process id); its TokenUser SID is S-1-5-18 (LocalSystem) for uid 0,
 * else S-1-22-1-<uid>. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct {
    uint8_t Revision;
    uint8_t SubAuthorityCount;
    uint8_t IdentifierAuthority[6];
    uint32_t SubAuthority[15];
} SID;

typedef struct {
    void *Sid;
    int32_t Attributes;
} TOKEN_USER;

enum { TokenUser = 1 };

int OpenProcessToken(void *process, int access, intptr_t *token)
{
    *token = (intptr_t)getuid();
    return 1;
}

int GetTokenInformation(intptr_t token, int infoClass, void *info, int length, int *returnLength)
{
    if (infoClass != TokenUser)
        return 0;
    SID sid = { 1 };
    if (token == 0) {
        sid.IdentifierAuthority[5] = 5;
        sid.SubAuthorityCount = 1;
        sid.SubAuthority[0] = 18;
    } else {
        sid.IdentifierAuthority[5] = 22;
        sid.SubAuthorityCount = 2;
        sid.SubAuthority[0] = 1;
        sid.SubAuthority[1] = (uint32_t)token;
    }
    int sidLength = 8 + 4 * sid.SubAuthorityCount;
    *returnLength = sizeof(TOKEN_USER) + sidLength;
    if (length < *returnLength)
        return 0;
    /* As on Windows, the SID follows the TOKEN_USER in the caller's buffer. */
    TOKEN_USER user = { (char *)info + sizeof(TOKEN_USER), 0 };
    memcpy(info, &user, sizeof user);
    memcpy(user.Sid, &sid, sidLength);
    return 1;
}

int ConvertSidToStringSid(const SID *sid, char **stringSid)
{
    uint64_t authority = 0;
    for (int i = 0; i < 6; i++)
        authority = (authority << 8) | sid->IdentifierAuthority[i];
    char *s = malloc(16 + 11 * (sid->SubAuthorityCount + 2));
    int n = sprintf(s, "S-%u-%llu", sid->Revision, (unsigned long long)authority);
    for (int i = 0; i < sid->SubAuthorityCount; i++)
        n += sprintf(s + n, "-%u", sid->SubAuthority[i]);
    *stringSid = s;
    return 1;
}

int CloseHandle(intptr_t handle)
{
    return 1;
}
