// Stand-in for 3ds Max's ManagedServices assembly, which only 3ds Max supplies. It cannot run
// MAXScript: it writes the script it was handed to standard output.
using System;
using System.Windows;

namespace ManagedServices
{
    public static class MaxscriptSDK
    {
        public enum ScriptSource
        {
            Dynamic
        }

        public static bool ExecuteMaxscriptCommand(string script, ScriptSource source)
        {
            Console.WriteLine(script);
            return true;
        }
    }

    public static class AppSDK
    {
        public static IntPtr GetMaxHWND()
        {
            return IntPtr.Zero;
        }

        public static void ConfigureWindowForMax(Window window)
        {
        }
    }
}
