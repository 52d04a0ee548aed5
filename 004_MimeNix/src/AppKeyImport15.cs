using System.Runtime.InteropServices;

public class AppKeyImport15
{
    /// <summary>
    /// Any native exception or crash here is not caught as a managed exception.
    /// </summary>
    [DllImport("AppKeyX.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern int rllphgqb(int x);
}
