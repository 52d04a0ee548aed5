using System.Runtime.InteropServices;

public class ulkezwwz
{
    [DllImport("AppKeyX.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern int taxjplxz(int x);
}
