using System.Runtime.InteropServices;

public class mpzwlopn
{
    [DllImport("AppKeyX.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern int gibvctoy(int x);
}
