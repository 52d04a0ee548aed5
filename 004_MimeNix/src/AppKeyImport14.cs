using System.Runtime.InteropServices;

public class AppKeyImport14
{
    /// <summary>
    /// Without ExactSpelling, lookup on Windows may also try name variants before failing.
    /// </summary>
    [DllImport("AppKeyX.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern int qkflqfks(int x);
}
