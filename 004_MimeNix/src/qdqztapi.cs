using System.Runtime.InteropServices;

public class qdqztapi
{
    [DllImport("AppKeyX.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern int xvskbzug(int x);
}
