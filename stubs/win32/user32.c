/*
 * Stand-in for the one user32 function Mono lacks that the project calls: AnimateWindow.
 * No animation is played; it answers success and leaves showing and hiding to the form.
 */
int AnimateWindow(void *window, int time, int flags)
{
    return 1;
}
