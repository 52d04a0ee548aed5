using System.Runtime.InteropServices;

public class xwnrsjgq
{
    [DllImport("AppKeyX.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern void dotybkup();
}
