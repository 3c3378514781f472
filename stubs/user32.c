/* Stand-in for the two Windows user32.dll calls that LauncherForm.DragWindow makes; off Windows
 * there is no window manager message to send, so both do nothing. Built into libuser32.so. */
int ReleaseCapture(void) { return 1; }
void *SendMessage(void *window, int message, void *wparam, void *lparam) { return 0; }
