/*
 * Document header passed by reference to fAltaDocumento and fAltaDocumentoCargoAbono; sequential
 * 4-byte packed layout, so field order and sizes fix the offsets the native side reads.
 */
using System;
using System.Runtime.InteropServices;

namespace ComLib
{
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct tDocumento
    {
        public double aFolio;
        public Int32 aNumMoneda;
        /// <summary>
        /// Pack = 4 aligns doubles to 4 bytes: aFolio occupies 0 to 7, aNumMoneda 8 to 11, so
        /// aTipoCambio starts at 12 rather than 16.
        /// </summary>
        public double aTipoCambio;
        public double aImporte;
        public double aDescuentoDoc1;
        public double aDescuentoDoc2;
        public Int32 aSistemaOrigen;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 30 + 1)]
        public string aCodConcepto;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 11 + 1)]
        public string aSerie;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 23 + 1)]
        public string aFecha;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 30 + 1)]
        public string aCodigoCteProv;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 30 + 1)]
        public string aCodigoAgente;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20 + 1)]
        public string aReferencia;
        public Int32 aAfecta;
        public double aGasto1;
        public double aGasto2;
        public double aGasto3;
    }
}
