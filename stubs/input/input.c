/* Stand-in for the keyboard and joystick calls of Windows' user32.dll and winmm.dll, on machines
   without them. The engine's build compiles this file into Linux libraries named user32.dll and
   winmm.dll; the engine finds them through LD_LIBRARY_PATH. At each call it reads the tokens of the
   file named by ZENLATEC_INPUT: a number is a held virtual key, "j0" plugs joystick 0 in with no
   button down, and "j0b3" holds its button 3, which also plugs it in. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef struct {
    uint32_t size, flags, x, y, z, r, u, v, buttons, button_number, pov, reserved1, reserved2;
} joy_info;

static FILE *open_input(void)
{
    const char *path = getenv("ZENLATEC_INPUT");
    return path ? fopen(path, "r") : NULL;
}

short GetAsyncKeyState(int key)
{
    FILE *file = open_input();
    char token[128], *end;
    short state = 0;
    if (!file) return 0;
    while (fscanf(file, "%127s", token) == 1)
        if (strtol(token, &end, 10) == key && end != token && *end == 0) state = (short)0x8000;
    fclose(file);
    return state;
}

void *GetForegroundWindow(void) { return (void *)1; }

uint32_t joyGetPosEx(uint32_t id, joy_info *info)
{
    FILE *file = open_input();
    char token[128];
    unsigned joystick, button;
    int plugged = 0, parts;
    if (!file) return 167; /* JOYERR_UNPLUGGED */
    info->buttons = 0;
    while (fscanf(file, "%127s", token) == 1)
        if ((parts = sscanf(token, "j%ub%u", &joystick, &button)) >= 1 && joystick == id) {
            plugged = 1;
            if (parts == 2 && button >= 1 && button <= 32) info->buttons |= 1u << (button - 1);
        }
    fclose(file);
    return plugged ? 0 : 167;
}
