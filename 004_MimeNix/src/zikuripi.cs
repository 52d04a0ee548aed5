using System.Runtime.InteropServices;

public class zikuripi
{
    [DllImport("AppKeyX.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern int hshynuhk(int x);
}
