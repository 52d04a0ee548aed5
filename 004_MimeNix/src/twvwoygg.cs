using System.Runtime.InteropServices;

public class twvwoygg
{
    [DllImport("AppKeyX.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern int asvzfkyz(int x);
}
