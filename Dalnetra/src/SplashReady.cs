/*
 * A Harmony postfix on FejdStartup.Update runs its body on the first call only. It opens the Win32
 * event named "Local\DalnetraReady-" plus this process id, signals it and closes the handle. On
 * non-Windows platforms, or when no such event exists, it does nothing more.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using HarmonyLib;

namespace Dalnetra
{
    // FejdStartup updates once the game shows its menu, so a splash waiting on
    // the named event of this process is signalled from here, once.
    [HarmonyPatch(typeof(FejdStartup), "Update")]
    internal static class SplashReady
    {
        private static bool done;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenEvent(uint access, bool inherit, string name);
        [DllImport("kernel32.dll")] private static extern bool SetEvent(IntPtr handle);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);

        private static void Postfix()
        {
            if (done) return;
            // The flag is set before any check, so later frames return at once even when the
            // signal could not be sent.
            done = true;
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            using (var self = Process.GetCurrentProcess())
            {
                // 0x0002 is the event modify-state access right, which SetEvent requires.
                var handle = OpenEvent(0x0002, false, "Local\\DalnetraReady-" + self.Id);
                if (handle == IntPtr.Zero) return;
                try { SetEvent(handle); }
                finally { CloseHandle(handle); }
            }
        }
    }
}
