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

static SID token_sid;

int OpenProcessToken(void *process, int access, intptr_t *token)
{
    *token = (intptr_t)getuid();
    return 1;
}

int GetTokenInformation(intptr_t token, int infoClass, void *info, int length, int *returnLength)
{
    if (infoClass != TokenUser)
        return 0;
    *returnLength = sizeof(TOKEN_USER);
    if (length < (int)sizeof(TOKEN_USER))
        return 0;
    memset(&token_sid, 0, sizeof token_sid);
    token_sid.Revision = 1;
    if (token == 0) {
        token_sid.IdentifierAuthority[5] = 5;
        token_sid.SubAuthorityCount = 1;
        token_sid.SubAuthority[0] = 18;
    } else {
        token_sid.IdentifierAuthority[5] = 22;
        token_sid.SubAuthorityCount = 2;
        token_sid.SubAuthority[0] = 1;
        token_sid.SubAuthority[1] = (uint32_t)token;
    }
    TOKEN_USER user = { &token_sid, 0 };
    memcpy(info, &user, sizeof user);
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
