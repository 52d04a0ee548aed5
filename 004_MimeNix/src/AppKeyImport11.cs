using System.Runtime.InteropServices;

public class AppKeyImport11
{
    /// <summary>
    /// StdCall means the native side pops arguments; a mismatched convention corrupts the stack.
    /// </summary>
    [DllImport("AppKeyX.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern void ozfcqsgo();
}
