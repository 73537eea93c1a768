/* Stand-in for kernel32.dll's FormatMessage, built as libkernel32.so and mapped to kernel32.dll
 * for InstallDrivers.dll by InstallDrivers.dll.config. With FORMAT_MESSAGE_FROM_SYSTEM it writes
 * the system's message for the error code (an errno here) into the 8-bit buffer and returns its
 * length; otherwise, or with no room, it returns 0. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define FORMAT_MESSAGE_FROM_SYSTEM 0x1000

uint32_t FormatMessage(uint32_t dwFlags, const void *lpSource, uint32_t dwMessageId,
    uint32_t dwLanguageId, char *sBuffer, uint32_t nSize, void *pArguments)
{
    if (!(dwFlags & FORMAT_MESSAGE_FROM_SYSTEM) || nSize == 0) {
        errno = EINVAL;
        return 0;
    }
    int n = snprintf(sBuffer, nSize, "%s", strerror((int)dwMessageId));
    return n < 0 || (uint32_t)n >= nSize ? 0 : (uint32_t)n;
}
