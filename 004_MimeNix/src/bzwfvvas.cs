using System.Runtime.InteropServices;

public class bzwfvvas
{
    [DllImport("AppKeyX.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern void gxeppdbh();
}
