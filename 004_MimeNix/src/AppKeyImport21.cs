using System.Runtime.InteropServices;

public class AppKeyImport21
{
    /// <summary>
    /// The int is passed by value, so native code cannot change the caller's variable.
    /// </summary>
    [DllImport("AppKeyX.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern int hypoytwc(int x);
}
