/* Stand-in for the two user32.dll functions the program imports: Windows, the host, is not here.
   It grants every hotkey registration and release; no key press ever reaches the program from it. */
int RegisterHotKey(void *window, int id, unsigned modifiers, unsigned key) { return 1; }
int UnregisterHotKey(void *window, int id) { return 1; }
