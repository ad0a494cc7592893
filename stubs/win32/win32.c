/*
 * Stand-in for the two Windows DLLs that Toolbox calls through DllImport (user32.dll and
 * shell32.dll), so that its windows open under Mono on Linux. The build compiles this one file
 * into libuser32.so and libshell32.so beside Toolbox.exe, where Mono's DllImport probing finds them.
 * It is not Windows: icons made by GDI+ need no handle release, Explorer has no cache to refresh,
 * and there are no stock shell icons, so the callers take their own fallbacks.
 */
#include <stdint.h>

/* user32 DestroyIcon: Mono's Icon.FromHandle owns nothing that must be freed here. */
int DestroyIcon(void *handle)
{
    (void)handle;
    return 1;
}

/* shell32 SHChangeNotify: no Explorer to tell about changed file associations. */
void SHChangeNotify(uint32_t eventId, uint32_t flags, void *item1, void *item2)
{
    (void)eventId; (void)flags; (void)item1; (void)item2;
}

/* shell32 SHGetStockIconInfo: no stock icons here; E_FAIL makes the caller draw its blank glyph. */
int32_t SHGetStockIconInfo(uint32_t stockIconId, uint32_t flags, void *info)
{
    (void)stockIconId; (void)flags; (void)info;
    return (int32_t)0x80004005;
}
