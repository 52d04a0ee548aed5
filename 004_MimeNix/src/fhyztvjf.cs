using System.Runtime.InteropServices;

public class fhyztvjf
{
    [DllImport("AppKeyX.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern int ftdvapxj(int x);
}
