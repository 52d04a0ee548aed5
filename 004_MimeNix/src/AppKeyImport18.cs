using System.Runtime.InteropServices;

public class AppKeyImport18
{
    /// <summary>
    /// A missing export throws EntryPointNotFoundException only when this method is first invoked.
    /// </summary>
    [DllImport("AppKeyX.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern int ssthdbpe(int x);
}
