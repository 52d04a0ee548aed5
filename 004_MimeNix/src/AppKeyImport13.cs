using System.Runtime.InteropServices;

public class AppKeyImport13
{
    /// <summary>
    /// The name must match the native export exactly, since no EntryPoint is given.
    /// </summary>
    [DllImport("AppKeyX.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern void dtociwym();
}
