/* Stand-in for the ICA client's connection-manager SDK (ReceiverShim.dll): counts the sessions it launches.
   Strings arrive as UTF-16. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

static uint32_t active_sessions;

/* UTF-16 to a UTF-8 (here: 7-bit or Latin-1 folded) C string, without surrounding quotes. */
static char *narrow_unquoted(const uint16_t *w)
{
	size_t n = 0, i, j = 0;
	char *s;
	while (w[n])
		n++;
	s = malloc(n * 3 + 1);
	for (i = 0; i < n; i++) {
		uint16_t c = w[i];
		if (c == '"')
			continue;
		if (c < 0x80) {
			s[j++] = (char)c;
		} else if (c < 0x800) {
			s[j++] = (char)(0xC0 | (c >> 6));
			s[j++] = (char)(0x80 | (c & 0x3F));
		} else {
			s[j++] = (char)(0xE0 | (c >> 12));
			s[j++] = (char)(0x80 | ((c >> 6) & 0x3F));
			s[j++] = (char)(0x80 | (c & 0x3F));
		}
	}
	s[j] = 0;
	return s;
}

int32_t CCMICALaunch(const uint16_t *cmSdkDllPath, const uint16_t *icaFilePath, const uint16_t *cmdLine,
		     const uint16_t *url, const uint16_t *trustedLauncherName)
{
	char *path;
	FILE *f;
	if (!icaFilePath)
		return 2;
	path = narrow_unquoted(icaFilePath);
	f = fopen(path, "rb");
	free(path);
	if (!f)
		return 2; /* file not found */
	fclose(f);
	active_sessions++;
	return 0;
}

uint32_t CCMGetNumberOfActiveSessions(const uint16_t *cmSdkDllPath)
{
	return active_sessions;
}

int32_t CCMDisconnectAllSessions(const uint16_t *cmSdkDllPath)
{
	active_sessions = 0;
	return 0;
}

int32_t CCMDisconnectUserSessions(const uint16_t *cmSdkDllPath, const uint16_t *username, const uint16_t *domain)
{
	active_sessions = 0;
	return 0;
}

int32_t CCMLogoffAllSessions(const uint16_t *cmSdkDllPath)
{
	active_sessions = 0;
	return 0;
}

int32_t CCMExit(void)
{
	return 0;
}
