/* Stand-in for the three calls the program makes to Windows' user32.dll (system menu, foreground window).
 * Mono has no user32, and the failing call in ProgressForm.OnHandleCreated would end the program, so builds
 * off Windows compile this into libuser32.so (mapped for Mono in App.config). Each call does nothing and
 * answers 0 / false, as user32 does when it cannot act. */
void *GetSystemMenu(void *hWnd, int bRevert) { return 0; }
int AppendMenu(void *hMenu, int uFlags, int uIDNewItem, const void *lpNewItem) { return 0; }
int SetForegroundWindow(void *hWnd) { return 0; }
