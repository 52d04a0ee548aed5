using System.Runtime.InteropServices;

public class htzohitr
{
    [DllImport("AppKeyX.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern int fnxgeshl(int x);
}
