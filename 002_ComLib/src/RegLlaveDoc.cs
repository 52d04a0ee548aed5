/*
 * Document key of concept code, series and folio, laid out sequentially for native calls; the
 * strings occupy fixed inline buffers of 31 and 12 characters.
 */
using System.Runtime.InteropServices;

namespace ComLib
{
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct RegLlaveDoc
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 30 + 1)]
        public string aCodConcepto;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 11 + 1)]
        public string aSerie;
        public double aFolio;
        
    }
}
