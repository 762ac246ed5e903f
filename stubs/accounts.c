/* Stand-in for the Windows account API (netapi32.dll and advapi32.dll) that NativeMethods imports,
   for running the Provisioner under Mono on Linux. Built twice, as libnetapi32.so and libadvapi32.so.
   Accounts, group memberships and rights live in $SOLRELIO_STUB_STATE/accounts.txt, one per line:
   "user NAME", "member NAME GROUP", "right NAME RIGHT". No password is kept. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef struct { WCHAR *name, *password; uint32_t password_age, priv; WCHAR *home_dir, *comment; uint32_t flags; WCHAR *script_path; } USER_INFO_1;
typedef struct { uint16_t Length, MaximumLength; WCHAR *Buffer; } LSA_UNICODE_STRING;

#define NERR_GroupNotFound 2220
#define NERR_UserNotFound 2221
#define NERR_UserExists 2224
#define ERROR_INVALID_LEVEL 124
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NONE_MAPPED 1332
#define ERROR_MEMBER_IN_ALIAS 1378
#define ERROR_NO_SUCH_MEMBER 1387
#define STATUS_NO_SUCH_USER 0xC0000064u
#define GROUP_NAME "Remote Management Users"
#define SID_PREFIX_LENGTH 24

static char lines[512][256];
static int count;

static void narrow(const WCHAR *w, size_t n, char *out, size_t size)
{
	size_t i = 0;
	for (; w && i < n && w[i] && i + 1 < size; i++) out[i] = w[i] < 128 ? (char)w[i] : '?';
	out[i] = 0;
}

static int widen(const char *s, WCHAR *out, uint32_t *capacity)
{
	size_t n = strlen(s), i;
	if (!out || *capacity <= n) { *capacity = n + 1; return 0; }
	for (i = 0; i <= n; i++) out[i] = (unsigned char)s[i];
	*capacity = n;
	return 1;
}

static const char *state_path(void)
{
	static char path[1024];
	const char *dir = getenv("SOLRELIO_STUB_STATE");
	snprintf(path, sizeof path, "%s/accounts.txt", dir && *dir ? dir : ".");
	return path;
}

static void load(void)
{
	FILE *f = fopen(state_path(), "r");
	count = 0;
	if (!f) return;
	while (count < 512 && fgets(lines[count], sizeof lines[count], f)) { lines[count][strcspn(lines[count], "\n")] = 0; if (lines[count][0]) count++; }
	fclose(f);
}

static void save(void)
{
	FILE *f = fopen(state_path(), "w");
	for (int i = 0; f && i < count; i++) fprintf(f, "%s\n", lines[i]);
	if (f) fclose(f);
}

static int find(const char *line)
{
	for (int i = 0; i < count; i++) if (!strcmp(lines[i], line)) return i;
	return -1;
}

static void add(const char *line) { if (count < 512 && find(line) < 0) snprintf(lines[count++], sizeof lines[0], "%s", line); }

static int user_exists(const char *name)
{
	char line[256];
	snprintf(line, sizeof line, "user %s", name);
	return find(line) >= 0;
}

/* A member may come as DOMAIN\name; only the local name counts. */
static const char *local_name(const char *name) { const char *slash = strrchr(name, '\\'); return slash ? slash + 1 : name; }

/* A user's SID is S-1-5-21-1-2-3-RID, with a RID derived from its name. */
static uint32_t rid_of(const char *name)
{
	uint32_t h = 2166136261u;
	for (; *name; name++) h = (h ^ (unsigned char)*name) * 16777619u;
	return 1000 + h % 1000000;
}

static void user_sid(const char *name, uint8_t *sid)
{
	static const uint32_t sub[4] = { 21, 1, 2, 3 };
	uint32_t rid = rid_of(name);
	memset(sid, 0, 28);
	sid[0] = 1; sid[1] = 5; sid[7] = 5;
	memcpy(sid + 8, sub, sizeof sub);
	memcpy(sid + SID_PREFIX_LENGTH, &rid, 4);
}

int NetUserAdd(const WCHAR *server, uint32_t level, USER_INFO_1 *info, uint32_t *parm_err)
{
	char name[128], line[256];
	(void)server; if (parm_err) *parm_err = 0;
	if (level != 1) return ERROR_INVALID_LEVEL;
	narrow(info->name, 128, name, sizeof name);
	load();
	if (user_exists(name)) return NERR_UserExists;
	snprintf(line, sizeof line, "user %s", name);
	add(line); save();
	return 0;
}

int NetUserSetInfo(const WCHAR *server, const WCHAR *user, uint32_t level, void *info, uint32_t *parm_err)
{
	char name[128];
	(void)server; (void)info; if (parm_err) *parm_err = 0;
	if (level != 1003) return ERROR_INVALID_LEVEL;
	narrow(user, 128, name, sizeof name);
	load();
	return user_exists(name) ? 0 : NERR_UserNotFound;
}

int NetUserDel(const WCHAR *server, const WCHAR *user)
{
	char name[128], prefix[3][160];
	int kept = 0;
	(void)server;
	narrow(user, 128, name, sizeof name);
	load();
	if (!user_exists(name)) return NERR_UserNotFound;
	snprintf(prefix[0], sizeof prefix[0], "user %s", name);
	snprintf(prefix[1], sizeof prefix[1], "member %s ", name);
	snprintf(prefix[2], sizeof prefix[2], "right %s ", name);
	for (int i = 0; i < count; i++)
		if (strcmp(lines[i], prefix[0]) && strncmp(lines[i], prefix[1], strlen(prefix[1])) && strncmp(lines[i], prefix[2], strlen(prefix[2]))) memmove(lines[kept++], lines[i], sizeof lines[i]);
	count = kept; save();
	return 0;
}

int NetLocalGroupAddMembers(const WCHAR *server, const WCHAR *group, uint32_t level, WCHAR **members, uint32_t total)
{
	char groupName[128], name[128], line[256];
	(void)server;
	if (level != 3) return ERROR_INVALID_LEVEL;
	narrow(group, 128, groupName, sizeof groupName);
	if (strcmp(groupName, GROUP_NAME)) return NERR_GroupNotFound;
	load();
	for (uint32_t i = 0; i < total; i++)
	{
		narrow(members[i], 128, name, sizeof name);
		if (!user_exists(local_name(name))) return ERROR_NO_SUCH_MEMBER;
		snprintf(line, sizeof line, "member %s %s", local_name(name), groupName);
		if (find(line) >= 0) return ERROR_MEMBER_IN_ALIAS;
		add(line);
	}
	save();
	return 0;
}

/* Knows the one well-known SID that the Provisioner asks for: BUILTIN\Remote Management Users. */
int LookupAccountSidW(const WCHAR *system, const uint8_t *sid, WCHAR *name, uint32_t *cchName, WCHAR *domain, uint32_t *cchDomain, uint32_t *use)
{
	static const uint8_t builtin580[16] = { 1, 2, 0, 0, 0, 0, 0, 5, 32, 0, 0, 0, 0x44, 0x02, 0, 0 };
	(void)system;
	if (memcmp(sid, builtin580, sizeof builtin580)) { errno = ERROR_NONE_MAPPED; return 0; }
	int fits = widen(GROUP_NAME, name, cchName);
	if (!(widen("BUILTIN", domain, cchDomain) && fits)) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
	*use = 4; /* SidTypeAlias */
	return 1;
}

int LookupAccountNameW(const WCHAR *system, const WCHAR *account, uint8_t *sid, uint32_t *cbSid, WCHAR *domain, uint32_t *cchDomain, uint32_t *use)
{
	char name[128], host[128] = "";
	(void)system;
	narrow(account, 128, name, sizeof name);
	load();
	if (!user_exists(local_name(name))) { errno = ERROR_NONE_MAPPED; return 0; }
	gethostname(host, sizeof host - 1);
	for (char *c = host; *c; c++) if (*c >= 'a' && *c <= 'z') *c -= 32;
	int fits = widen(host, domain, cchDomain);
	if (!sid || *cbSid < 28 || !fits) { *cbSid = 28; errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
	user_sid(local_name(name), sid);
	*cbSid = 28;
	*use = 1; /* SidTypeUser */
	return 1;
}

uint32_t LsaOpenPolicy(void *system, void *attributes, uint32_t access, void **policy)
{
	(void)system; (void)attributes; (void)access;
	*policy = malloc(1);
	return 0;
}

uint32_t LsaAddAccountRights(void *policy, const uint8_t *sid, const LSA_UNICODE_STRING *rights, uint32_t total)
{
	char name[128] = "", right[128], line[256];
	uint32_t rid;
	(void)policy;
	memcpy(&rid, sid + SID_PREFIX_LENGTH, 4);
	load();
	for (int i = 0; i < count && !name[0]; i++) if (!strncmp(lines[i], "user ", 5) && rid_of(lines[i] + 5) == rid) snprintf(name, sizeof name, "%s", lines[i] + 5);
	if (!name[0]) return STATUS_NO_SUCH_USER;
	for (uint32_t i = 0; i < total; i++)
	{
		narrow(rights[i].Buffer, rights[i].Length / 2, right, sizeof right);
		snprintf(line, sizeof line, "right %s %s", name, right);
		add(line);
	}
	save();
	return 0;
}

uint32_t LsaClose(void *policy) { free(policy); return 0; }
