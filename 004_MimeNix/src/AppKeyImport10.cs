using System.Runtime.InteropServices;

public class AppKeyImport10
{
    /// <summary>
    /// Resolved at first call, not at load; a missing AppKeyX.dll surfaces here as
    /// DllNotFoundException.
    /// </summary>
    [DllImport("AppKeyX.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern int kjjftger(int x);
}
