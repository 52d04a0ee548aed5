using System.Runtime.InteropServices;

public class AppKeyImport17
{
    /// <summary>
    /// Static and stateless on the managed side; any state lives inside the native library.
    /// </summary>
    [DllImport("AppKeyX.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern void ddfbwkax();
}
