/* Stand-in for kernel32.dll's GetUserDefaultLangID under Mono (mapped by FtpServ2Print.exe.config).
   Returns the Windows LANGID of the user's locale, read from LC_ALL, else LANG. */
#include <stdlib.h>
#include <string.h>

static const struct { const char *prefix; unsigned int id; } langs[] = {
    { "ja", 0x0411 },
    { "zh_CN", 0x0804 }, { "zh_SG", 0x1004 }, { "zh_TW", 0x0404 }, { "zh_HK", 0x0c04 }, { "zh_MO", 0x1404 },
    { "de_DE", 0x0407 }, { "de_CH", 0x0807 }, { "de_AT", 0x0c07 }, { "de_LU", 0x1007 }, { "de_LI", 0x1407 },
};

unsigned int GetUserDefaultLangID(void)
{
    const char *locale = getenv("LC_ALL");
    if (locale == NULL || *locale == '\0')
        locale = getenv("LANG");
    if (locale == NULL)
        return 0x0409;
    for (size_t i = 0; i < sizeof langs / sizeof langs[0]; i++)
        if (strncmp(locale, langs[i].prefix, strlen(langs[i].prefix)) == 0)
            return langs[i].id;
    return 0x0409;
}
