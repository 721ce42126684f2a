/* Stand-in for shlwapi.dll, loaded by Mono as libshlwapi.so: only AssocIsDangerous, true for the
 * file types Windows treats as dangerous to open (programs, installers, scripts, shortcuts). */
#include <stdint.h>
#include <strings.h>

static const char *const dangerous[] = {
    ".exe", ".com", ".scr", ".pif", ".cpl", ".msi", ".msp", ".msc", ".bat", ".cmd", ".ps1", ".psm1",
    ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".hta", ".jar", ".reg", ".inf", ".lnk", ".url",
    ".scf", ".application", ".gadget", ".chm",
};

int AssocIsDangerous(const uint16_t *assoc)
{
    char extension[32];
    int length = 0;
    /* Extensions are ASCII; anything else or longer is no known type. */
    for (; assoc && assoc[length]; length++)
    {
        if (assoc[length] > 127 || length == (int)sizeof extension - 1) return 0;
        extension[length] = (char)assoc[length];
    }
    extension[length] = '\0';
    for (unsigned i = 0; i < sizeof dangerous / sizeof *dangerous; i++)
        if (strcasecmp(extension, dangerous[i]) == 0) return 1;
    return 0;
}
