using System.Runtime.InteropServices;

public class AppKeyImport12
{
    /// <summary>
    /// The int maps to a 32-bit native value both ways, whatever the process bitness.
    /// </summary>
    [DllImport("AppKeyX.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern int fphctomi(int x);
}
