using System.Runtime.InteropServices;

public class AppKeyImport22
{
    /// <summary>
    /// Takes and returns nothing, so failure shows only as a thrown exception.
    /// </summary>
    [DllImport("AppKeyX.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern void cuyylmkr();
}
