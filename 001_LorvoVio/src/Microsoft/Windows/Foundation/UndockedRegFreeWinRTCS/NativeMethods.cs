/*
 * Declares one P/Invoke entry point into the Windows App Runtime native DLL. It returns the native
 * call's integer result unchanged.
 */
namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    using global::System.Runtime.InteropServices;

    internal unsafe static class NativeMethods
    {
        /* Native methods from "Microsoft.WindowsAppRuntime.dll" */

        [DllImport("Microsoft.WindowsAppRuntime.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    };
}
