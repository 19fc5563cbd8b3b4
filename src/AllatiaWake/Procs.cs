using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace AllatiaWake {
  // ---------------------------------------------------------------------------
  // Process aliveness. A pid counts as alive only while it is still running and
  // its executable's file name is one of `images` (compared case-insensitively).
  // A process we may not open (access denied) counts as alive.
  // ---------------------------------------------------------------------------
  static class Procs {
    const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    const uint STILL_ACTIVE = 259;

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(IntPtr handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetExitCodeProcess(IntPtr process, out uint code);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder name, ref int size);

    public static bool Alive(long pid, params string[] images) {
      // A pid of zero or less, or one too large for the Win32 call, counts as gone.
      if (pid <= 0 || pid > uint.MaxValue) return false;
      IntPtr handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, (uint)pid);
      if (handle == IntPtr.Zero) {
        // ERROR_ACCESS_DENIED means the process exists but is protected from us; that
        // is the one case where "cannot query" means "alive", not "gone".
        return Marshal.GetLastWin32Error() == 5;
      }
      try {
        uint code;
        // Only STILL_ACTIVE means running. A failed call or any other exit code counts as gone.
        if (!GetExitCodeProcess(handle, out code) || code != STILL_ACTIVE) return false;
        // Size is given in characters and rewritten by the call. A path longer than the buffer
        // makes the query fail.
        var full = new StringBuilder(1024);
        int size = full.Capacity;
        // An unreadable image name counts as alive, just like access denied.
        if (!QueryFullProcessImageName(handle, 0, full, ref size)) return true;
        string file = System.IO.Path.GetFileName(full.ToString());
        foreach (string image in images)
          if (String.Equals(file, image, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
      } finally { CloseHandle(handle); }
    }

    // Trim the working set (SetProcessWorkingSetSize on our own process).
    [DllImport("kernel32.dll")]
    static extern bool SetProcessWorkingSetSize(IntPtr process, IntPtr min, IntPtr max);

    [DllImport("kernel32.dll")] static extern IntPtr GetCurrentProcess();

    public static void Trim() {
      // A forced, blocking, compacting full collection runs first, so the trim below can release
      // the pages it frees.
      GC.Collect(2, GCCollectionMode.Forced, true);
      // Passing -1 for both sizes asks Windows to drop as many pages as it can. The result is
      // ignored.
      SetProcessWorkingSetSize(GetCurrentProcess(), (IntPtr)(-1), (IntPtr)(-1));
    }
  }
}
