/*
 * Address record that Invoke passes by reference to fAltaDireccion, fActualizaDireccion and
 * fLlenaRegistroDireccion. Sequential layout with 4-byte packing fixes the field order and offsets
 * the native side reads, so fields must not be reordered, added or resized. Each string is an
 * inline ANSI char array of SizeConst bytes; the +1 reserves the terminating null, so usable
 * length is the first number and longer values are cut to fit.
 */
using System;
using System.Runtime.InteropServices;

namespace ComLib
{
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct tDireccion
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 30 + 1)]
        public string cCodCteProv; 
        /// <summary>
        /// Catalog and address kinds are 32-bit ints here, so DIRECCION_TIPO_CATALOGO and
        /// DIRECCION_TIPO values need an explicit cast to be stored.
        /// </summary>
        public Int32 cTipoCatalogo;  
        public Int32 cTipoDireccion;      
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 60 + 1)]
        public string cNombreCalle;      
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 6 + 1)]
        public string cNumeroExterior;      
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 6 + 1)]
        public string cNumeroInterior;     
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 60 + 1)]
        public string cColonia;      
        /// <summary>
        /// Holds at most 6 characters; anything longer is truncated when marshalled.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 6 + 1)]
        public string cCodigoPostal;      
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15 + 1)]
        public string cTelefono1;      
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15 + 1)]
        public string cTelefono2;      
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15 + 1)]
        public string cTelefono3;      
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15 + 1)]
        public string cTelefono4;      
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50 + 1)]
        public string cEmail;      
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50 + 1)]
        public string cDireccionWeb;     
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 60 + 1)]
        public string cCiudad;      
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 60 + 1)]
        public string cMunicipio;      
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 60 + 1)]
        public string cEstado;      
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 60 + 1)]
        public string cPais;      
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 60 + 1)]
        public string cTextoExtra; 
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 60 + 1)]
        public string cSucursal;
    }
}
