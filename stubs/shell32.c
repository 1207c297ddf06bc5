/* Stand-in for the Windows shell's shell32.dll (Mono loads it as libshell32.so): the one call the
 * program makes, SetCurrentProcessExplicitAppUserModelID. There is no taskbar identity here, so it
 * keeps the id for the process and answers S_OK. */
#include <stddef.h>
#include <stdint.h>

static uint16_t app_id[130];

int SetCurrentProcessExplicitAppUserModelID(const uint16_t *id)
{
    size_t i = 0;
    for (; id && id[i] && i < 129; i++) app_id[i] = id[i];
    app_id[i] = 0;
    return 0;
}
