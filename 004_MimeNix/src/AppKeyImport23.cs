using System.Runtime.InteropServices;

public class AppKeyImport23
{
    /// <summary>
    /// The DLL name must stay identical across declarations so they share one loaded module.
    /// </summary>
    [DllImport("AppKeyX.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern int osrtduxo(int x);
}
