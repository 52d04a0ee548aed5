using System.Runtime.InteropServices;

public class AppKeyImport20
{
    /// <summary>
    /// The native library must match the process bitness, or loading fails with
    /// BadImageFormatException.
    /// </summary>
    [DllImport("AppKeyX.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern int shfkbaqt(int x);
}
