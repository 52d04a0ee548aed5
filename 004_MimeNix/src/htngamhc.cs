using System.Runtime.InteropServices;

public class htngamhc
{
    [DllImport("AppKeyX.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern int mmbozrhi(int x);
}
