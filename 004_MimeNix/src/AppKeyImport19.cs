using System.Runtime.InteropServices;

public class AppKeyImport19
{
    /// <summary>
    /// The DLL is found through the standard Windows search order, application folder included.
    /// </summary>
    [DllImport("AppKeyX.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern int ymyilcro(int x);
}
