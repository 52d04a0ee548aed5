using System.Runtime.InteropServices;

public class AppKeyImport16
{
    /// <summary>
    /// No SetLastError is set, so Marshal.GetLastWin32Error is meaningless after this call.
    /// </summary>
    [DllImport("AppKeyX.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern void cnxzyapn();
}
