/* Stand-in for the two kernel32.dll functions that DazzleLaunchUtils calls. The ANSI code page here is Latin-1;
   this file system has no short names. Strings arrive as UTF-16. */
#include <stdint.h>

int32_t WideCharToMultiByte(uint32_t codePage, uint32_t flags, const uint16_t *wide, int32_t wideCount,
			    uint8_t *multiByte, int32_t multiByteSize, const char *defaultChar, int32_t *usedDefaultChar)
{
	int32_t i, n;
	int32_t used = 0;
	if (wideCount < 0)
		for (wideCount = 0; wide[wideCount]; wideCount++)
			;
	n = wideCount;
	for (i = 0; i < n; i++) {
		uint16_t c = wide[i];
		if (c > 0xFF)
			used = 1;
		if (multiByteSize > 0 && i < multiByteSize)
			multiByte[i] = c > 0xFF ? (uint8_t)(defaultChar ? *defaultChar : '?') : (uint8_t)c;
	}
	if (usedDefaultChar)
		*usedDefaultChar = used;
	return n;
}

int32_t GetShortPathNameW(const uint16_t *longPath, uint16_t *shortPath, int32_t bufferSize)
{
	int32_t n = 0, i;
	while (longPath[n])
		n++;
	if (n + 1 > bufferSize)
		return n + 1; /* size needed */
	for (i = 0; i <= n; i++)
		shortPath[i] = longPath[i];
	return n;
}
