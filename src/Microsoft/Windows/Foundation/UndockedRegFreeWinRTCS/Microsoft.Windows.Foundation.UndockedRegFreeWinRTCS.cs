/*
 * Declares a P/Invoke entry point into the Windows App Runtime DLL that returns an int, with
 * XML-doc warnings suppressed around it.
 */
#pragma warning disable 1591

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    using global::System.Runtime.InteropServices;

    internal static class NativeMethods
    {
        [DllImport(@"Microsoft.WindowsAppRuntime.dll", EntryPoint = "WindowsAppRuntime_EnsureIsLoaded", ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
#pragma warning restore 1591
