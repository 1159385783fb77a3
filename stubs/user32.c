/* Stand-in for the one function of Windows' user32 that the plug-in calls outside WPF:
   EnableWindow, which turns input to the host's main window off and on. There is no such
   window here, so it does nothing and reports that the window was enabled before. */
int EnableWindow(void *window, int enable)
{
    (void)window;
    (void)enable;
    return 0;
}
