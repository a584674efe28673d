/* Stand-in off Windows for the two Windows APIs that Mono lacks: user32 RegisterHotKey and
   UnregisterHotKey (X11 gets no global hotkey; the tray icon opens the panel) and kernel32
   LoadLibraryEx (the stand-in reader SDK needs no native library). Mapped in TalveRel.exe.config. */
static int loaded;

int RegisterHotKey(void *window, int id, unsigned modifiers, unsigned key) { return 1; }

int UnregisterHotKey(void *window, int id) { return 1; }

void *LoadLibraryEx(const void *path, void *file, unsigned flags) { return path ? &loaded : 0; }
