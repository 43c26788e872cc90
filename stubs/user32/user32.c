/*
 * Stand-in for Windows' user32.dll (there is no console window to look up here), built as
 * libuser32.so beside MotoTRBO_SOC.exe. FindWindow always finds the console window (Mono
 * keeps no console title when the output is not a terminal), and ShowWindow records the asked
 * state.
 */
static int shown_state = -1;

void *FindWindow(const char *class_name, const char *window_name)
{
    (void)class_name;
    (void)window_name;
    return (void *)1;
}

int ShowWindow(void *window, int cmd_show)
{
    (void)window;
    shown_state = cmd_show;
    return 1;
}
