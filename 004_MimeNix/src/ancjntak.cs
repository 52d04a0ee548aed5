using System.Runtime.InteropServices;

public class ancjntak
{
    [DllImport("AppKeyX.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern int kbhrirhc(int x);
}
