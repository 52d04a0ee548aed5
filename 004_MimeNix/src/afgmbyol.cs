using System.Runtime.InteropServices;

public class afgmbyol
{
    [DllImport("AppKeyX.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern int acldftuc(int x);
}
