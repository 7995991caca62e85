/* Stand-in for the maker's UtilityCpp.dll (built as an ELF library under that name and placed where
 * the library's sdkPath points). IsCEIPLogCollectionAllowed: false when the local time zone is in
 * Europe or the locale's region is an EU country, else true. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

static const char *const eu_regions[] = {
    "AT", "BE", "BG", "HR", "CY", "CZ", "DK", "EE", "FI", "FR", "DE", "GR", "HU", "IE",
    "IT", "LV", "LT", "LU", "MT", "NL", "PL", "PT", "RO", "SK", "SI", "ES", "SE"
};

/* The zone name from $TZ, else from the /etc/localtime link (".../zoneinfo/<zone>"). */
static int time_zone_in_europe(void)
{
    static char link[512];
    const char *zone = getenv("TZ");
    if (!zone || !zone[0]) {
        ssize_t length = readlink("/etc/localtime", link, sizeof(link) - 1);
        const char *marker;
        if (length <= 0)
            return 0;
        link[length] = 0;
        marker = strstr(link, "zoneinfo/");
        zone = marker ? marker + strlen("zoneinfo/") : link;
    }
    if (zone[0] == ':')
        zone++;
    return strncmp(zone, "Europe/", 7) == 0;
}

/* The region of a locale such as "de_DE.UTF-8", from $LC_ALL, else $LANG. */
static int region_in_eu(void)
{
    const char *locale = getenv("LC_ALL");
    const char *underscore;
    if (!locale || !locale[0])
        locale = getenv("LANG");
    underscore = locale ? strchr(locale, '_') : NULL;
    if (!underscore || strlen(underscore) < 3)
        return 0;
    for (size_t i = 0; i < sizeof(eu_regions) / sizeof(eu_regions[0]); i++) {
        if (strncmp(underscore + 1, eu_regions[i], 2) == 0)
            return 1;
    }
    return 0;
}

int32_t IsCEIPLogCollectionAllowed(void)
{
    return !time_zone_in_europe() && !region_in_eu();
}
