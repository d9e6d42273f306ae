/* Stand-in for the desktop's user32.dll, off Windows: there is no desktop here, so no window is in front. */
void *GetForegroundWindow(void) { return 0; }
