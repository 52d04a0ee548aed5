/*
 * Binds the exported functions of the native MGWSERVICIOS library as static extern methods through
 * platform invoke, grouped by the comment banners into session and company, unit, warehouse,
 * product, agent, customer/supplier, concept, address, document, movement and stamping entries.
 * Nothing here holds fields or runs logic; each call goes straight into native code, so any state
 * kept between calls lives in the library. Strings are marshalled with the DllImport default ANSI
 * character set under the default platform calling convention. Most methods return an int, and
 * record fields are written and read by name through the SetDato and LeeDato pairs.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
namespace ComLib
{
    /// <summary>
    /// Has no access modifier, so it is internal: only code inside the ComLib assembly can call
    /// these bindings directly.
    /// </summary>
    static class Invoke
    {
        /****
         * PAQ
         */
        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fSetNombrePAQ")]
        public static extern int fSetNombrePAQ(string aNombrePAQ);
        /// <summary>
        /// The library name is written both as .DLL and .dll; Windows file names ignore case, so
        /// both resolve to the same module. These session calls return void, so they give the
        /// caller no status to check.
        /// </summary>
        [DllImport("MGWSERVICIOS.dll", EntryPoint = "fInicioSesionSDK")]
        public static extern void fInicioSesionSDK(string aUsuario, string aContrasena);

        [DllImport("MGWSERVICIOS.dll", EntryPoint = "fInicioSesionSDKBriteVex")]
        public static extern void fInicioSesionSDKBriteVex(string aUsuario, string aContrasena);

        [DllImport("MGWSERVICIOS.dll", EntryPoint = "fTerminaSDK")]
        public static extern void fTerminaSDK();
        
        [DllImport("MGWSERVICIOS.dll", EntryPoint = "fAbreEmpresa")]
        public static extern int fAbreEmpresa(string Directorio);

        /// <summary>
        /// Writes into the caller's int through ref and into two StringBuilder buffers named for
        /// company name and directory; no length is passed for the buffers, so their capacity must
        /// already cover whatever the library writes.
        /// </summary>
        [DllImport("MGWSERVICIOS.dll", EntryPoint = "fPosPrimerEmpresa")]
        public static extern int fPosPrimerEmpresa(ref int aIdEmpresa, StringBuilder aNombreEmpresa, StringBuilder aDirectorioEmpresa);

        /// <summary>
        /// Has the identical signature to fPosPrimerEmpresa, so the same variable and buffers can
        /// be passed to both.
        /// </summary>
        [DllImport("MGWSERVICIOS.dll", EntryPoint = "fPosSiguienteEmpresa")]
        public static extern int fPosSiguienteEmpresa(ref int aIdEmpresa, StringBuilder aNombreEmpresa, StringBuilder aDirectorioEmpresa);

        [DllImport("MGWSERVICIOS.dll", EntryPoint = "fCierraEmpresa")]
        public static extern void fCierraEmpresa();

        /// <summary>
        /// Unlike the company calls, the message buffer comes with an explicit Longitud; the
        /// StringBuilder's capacity should be at least that value, since native code writes into
        /// the managed buffer.
        /// </summary>
        [DllImport("MGWSERVICIOS.dll", EntryPoint = "fError")]
        public static extern void fError(int NumeroError, StringBuilder Mensaje, int Longitud);
        

        /****
        * UNIDAD
        */

        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fBuscaUnidad")]
        public static extern int fBuscaUnidad(string aNombreUnidad);

        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fInsertaUnidad")]
        public static extern int fInsertaUnidad();

        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fEditaUnidad")]
        public static extern int fEditaUnidad();

        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fGuardaUnidad")]
        public static extern int fGuardaUnidad();

        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fCancelarModificacionUnidad")]
        public static extern int fCancelarModificacionUnidad();

        /// <summary>
        /// Every field value crosses as a string, numbers and dates included, so the caller formats
        /// them as text; the field is chosen by the aCampo name rather than by a typed parameter.
        /// The same shape repeats for each catalog below.
        /// </summary>
        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fSetDatoUnidad")]
        public static extern int fSetDatoUnidad(string aCampo, string aValor);

        /// <summary>
        /// Reads run the other way: the caller supplies a StringBuilder and its length in aLen, and
        /// the value arrives as text that must be parsed if it is numeric.
        /// </summary>
        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fLeeDatoUnidad")]
        public static extern int fLeeDatoUnidad(string aCampo, StringBuilder aValor, int aLen);

        /****
         * ALMACEN
         */

        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fBuscaAlmacen")]
        public static extern int fBuscaAlmacen(string aNombreAlmacen);

        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fInsertaAlmacen")]
        public static extern int fInsertaAlmacen();

        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fEditaAlmacen")]
        public static extern int fEditaAlmacen();

        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fGuardaAlmacen")]
        public static extern int fGuardaAlmacen();

        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fCancelarModificacionAlmacen")]
        public static extern int fCancelarModificacionAlmacen();

        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fSetDatoAlmacen")]
        public static extern int fSetDatoAlmacen(string aCampo, string aValor);

        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fLeeDatoAlmacen")]
        public static extern int fLeeDatoAlmacen(string aCampo, StringBuilder aValor, int aLen);

        /****
         * PRODUCTO 
         */

        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fBuscaProducto")]
        public static extern int fBuscaProducto(string aCodProducto);
        /// <summary>
        /// Products, agents, customer/suppliers and concepts each have a lookup by int id alongside
        /// the lookup by code string.
        /// </summary>
        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fBuscaIdProducto")]
        public static extern int fBuscaIdProducto(int aIdProducto);
        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fInsertaProducto")]
        public static extern int fInsertaProducto();
        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fEditaProducto")]
        public static extern int fEditaProducto();
        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fGuardaProducto")]
        public static extern int fGuardaProducto();
        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fCancelarModificacionProducto")]
        public static extern int fCancelarModificacionProducto();
        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fSetDatoProducto")]
        public static extern int fSetDatoProducto(string aCampo, string aValor);
        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fLeeDatoProducto")]
        public static extern int fLeeDatoProducto(string aCampo, StringBuilder aValor, int aLen);
        /// <summary>
        /// The date is split into separate year, month and day strings; the existence is written
        /// into the caller's double through ref, apart from the int return.
        /// </summary>
        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fRegresaExistencia")]
        public static extern int fRegresaExistencia(
            string aCodigoProducto,
            string aCodigoAlmacen,
            string aAnio,
            string aMes,
            string aDia,
            ref Double aExistencia);
        /// <summary>
        /// Unlike fRegresaExistencia, the cost comes back as text in a StringBuilder with no length
        /// argument, so the caller sizes the buffer and parses the number; fRegresaCostoPromedio
        /// has the same shape.
        /// </summary>
        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fRegresaUltimoCosto")]
        public static extern int fRegresaUltimoCosto(
            string aCodigoProducto,
            string aCodigoAlmacen,
            string aAnio,
            string aMes,
            string aDia,
            StringBuilder aUltimoCosto);
        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fRegresaCostoPromedio")]
        public static extern int fRegresaCostoPromedio(
            string aCodigoProducto,
            string aCodigoAlmacen,
            string aAnio,
            string aMes,
            string aDia,
            StringBuilder aCostoPromedio);

        /****
         * AGENTES 
        */
        
        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fBuscaAgente")]
        public static extern int fBuscaAgente(string aCodAgente);

        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fBuscaIdAgente")]
        public static extern int fBuscaIdAgente(int aIdAgente);

        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fInsertaAgente")]
        public static extern int fInsertaAgente();

        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fEditaAgente")]
        public static extern int fEditaAgente();

        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fGuardaAgente")]
        public static extern int fGuardaAgente();

        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fCancelarModificacionAgente")]
        public static extern int fCancelarModificacionAgente();

        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fSetDatoAgente")]
        public static extern int fSetDatoAgente(string aCampo, string aValor);

        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fLeeDatoAgente")]
        public static extern int fLeeDatoAgente(string aCampo, StringBuilder aValor, int aLen);

        /***
         * CLIENTES Y PROVEEDORES
         */

        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fBuscaIdCteProv")]
        public static extern int fBuscaIdCteProv(int aIdCteProv);
        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fBuscaCteProv")]
        public static extern int fBuscaCteProv(string aCodCteProv);
        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fInsertaCteProv")]
        public static extern int fInsertaCteProv();
        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fEditaCteProv")]
        public static extern int fEditaCteProv();
        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fGuardaCteProv")]
        public static extern int fGuardaCteProv();
        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fCancelarModificacionCteProv")]
        public static extern int fCancelarModificacionCteProv();
        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fSetDatoCteProv")]
        public static extern int fSetDatoCteProv(string aCampo, string aValor);
        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fLeeDatoCteProv")]
        public static extern int fLeeDatoCteProv(string aCampo, StringBuilder aValor, int aLen);

        /****
         *CONCEPTO
         */

        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fBuscaConceptoDocto")]
        public static extern int fBuscaConceptoDocto(string aCodConcepto);
        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fBuscaIdConceptoDocto")]
        public static extern int fBuscaIdConceptoDocto(int aIdConcepto);
        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fEditaConceptoDocto")]
        public static extern int fEditaConceptoDocto();
        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fGuardaConceptoDocto")]
        public static extern int fGuardaConceptoDocto();
        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fSetDatoConceptoDocto")]
        public static extern int fSetDatoConceptoDocto(string aCampo, string aValor);
        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fLeeDatoConceptoDocto")]
        public static extern int fLeeDatoConceptoDocto(string aCampo, StringBuilder aValor, int aLen);
        
        //DIRECCIONES
        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fBuscaDireccionEmpresa")]
        public static extern int fBuscaDireccionEmpresa();

        /// <summary>
        /// aTipoDireccion is a single byte, so a DIRECCION_TIPO value (0 or 1) needs an explicit
        /// cast to Byte here, whereas tDireccion holds cTipoDireccion as an Int32.
        /// </summary>
        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fBuscaDireccionCteProv")]
        public static extern int fBuscaDireccionCteProv(string aCodCteProv,Byte aTipoDireccion);

        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fBuscaDireccionDocumento")]
        public static extern int fBuscaDireccionDocumento(int aIdDocumento, Byte aTipoDireccion);

        /// <summary>
        /// The tDireccion goes by reference with its sequential fixed-size layout, and ref
        /// parameters marshal both in and out, so changes the native side makes reach the caller;
        /// aIdDireccion likewise can be overwritten by the callee.
        /// </summary>
        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fAltaDireccion")]
        public static extern int fAltaDireccion(ref int aIdDireccion, ref tDireccion astDireccion);

        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fActualizaDireccion")]
        public static extern int fActualizaDireccion(ref tDireccion astDireccion);

        /// <summary>
        /// Takes the same tDireccion by reference plus aEsAlta as a plain int, so a bool must be
        /// converted by the caller.
        /// </summary>
        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fLlenaRegistroDireccion")]
        public static extern int fLlenaRegistroDireccion(ref tDireccion astDireccion,int aEsAlta);

        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fInsertaDireccion")]
        public static extern int fInsertaDireccion();
        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fEditaDireccion")]
        public static extern int fEditaDireccion();
        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fGuardaDireccion")]
        public static extern int fGuardaDireccion();
        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fCancelarModificacionDireccion")]
        public static extern int fCancelarModificacionDireccion();
        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fSetDatoDireccion")]
        public static extern int fSetDatoDireccion(string aCampo, string aValor);
        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fLeeDatoDireccion")]
        public static extern int fLeeDatoDireccion(string aCampo, StringBuilder aValor, int aLen);

        /***
         *DOCUMENTOS 
         */

        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fSiguienteFolio")]
        public static extern int fSiguienteFolio(string aCodigoConcepto, StringBuilder aSerie, ref double aFolio);

        /// <summary>
        /// The header travels as a tDocumento by reference, and aIdDocumento is passed by ref so
        /// native code can write into it. Folios are doubles here and in fSiguienteFolio, matching
        /// tDocumento.aFolio.
        /// </summary>
        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fAltaDocumento")]
        public static extern int fAltaDocumento(ref int aIdDocumento, ref tDocumento atDocumento);

        /// <summary>
        /// Takes only the tDocumento, with no id parameter, so no document id can come back through
        /// the arguments.
        /// </summary>
        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fAltaDocumentoCargoAbono")]
        public static extern int fAltaDocumentoCargoAbono(ref tDocumento atDocumento);

        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fEditarDocumento")]
        public static extern int fEditarDocumento();

        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fCancelarModificacionDocumento")]
        public static extern int fCancelarModificacionDocumento();

        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fGuardaDocumento")]
        public static extern int fGuardaDocumento();

        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fCancelaDoctoInfo")]
        public static extern int fCancelaDoctoInfo(string aCertPass);

        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fCancelaDocumento")]
        public static extern int fCancelaDocumento();

        /// <summary>
        /// The reason and the replacing UUID are both plain strings; fCancelaDocumento above takes
        /// no arguments at all.
        /// </summary>
        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fCancelaDocumentoConMotivo")]
        public static extern int fCancelaDocumentoConMotivo(string aMotivoCancelacion,string aUUIDReemplaza);

        /// <summary>
        /// The lock state is written into the caller's int through ref, separate from the int
        /// returned.
        /// </summary>
        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fDocumentoBloqueado")]
        public static extern int fDocumentoBloqueado(ref int aBloqueado);

        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fDesbloqueaDocumento")]
        public static extern int fDesbloqueaDocumento();

        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fBorraDocumento")]
        public static extern int fBorraDocumento();

        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fSetDatoDocumento")]
        public static extern int fSetDatoDocumento(string aCampo, string aValor);

        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fLeeDatoDocumento")]
        public static extern int fLeeDatoDocumento(string aCampo, StringBuilder aValor, int aLen);

        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fBuscarIdDocumento")]
        public static extern int fBuscarIdDocumento(int aIdDocumento);

        /// <summary>
        /// Here the folio is a string, while fSaldarDocumento_Param, fEmitirDocumento and
        /// fEntregEnDiscoXML take it as a double, so callers convert between the two forms.
        /// </summary>
        [DllImport("MGWSERVICIOS.dll", EntryPoint = "fBuscarDocumento")]
        public static extern int fBuscarDocumento(string aCodConcepto, string aSerie, string aFolio);

        /// <summary>
        /// Names two documents by concept code, series and folio each, then an amount, an int
        /// currency id and a date string; everything goes by value, so only the int return comes
        /// back.
        /// </summary>
        [DllImport("MGWSERVICIOS.dll", EntryPoint = "fSaldarDocumento_Param")]
        public static extern int fSaldarDocumento_Param(
            string aCodConcepto_Pagar,
            string aSerie_Paga,
            double aFolio_Pagar,
            string aCodConcepto_Pago,
            string aSerie_Pago,
            double aFolio_Pago,
            double aImporte,
            int aIdMoneda,
            string aFecha);

        /// <summary>
        /// Takes the same two document keys as fSaldarDocumento_Param, in the same order, without
        /// the amount, currency or date.
        /// </summary>
        [DllImport("MGWSERVICIOS.dll", EntryPoint = "fBorrarAsociacion_Param")]
        public static extern int fBorrarAsociacion_Param(
             string aCodConcepto_Pagar,
            string aSerie_Paga,
            double aFolio_Pagar,
            string aCodConcepto_Pago,
            string aSerie_Pago,
            double aFolio_Pago);
      
        /****
         * MOVIMIENTOS
         */
        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fBuscarIdMovimiento")]
        public static extern int fBuscarIdMovimiento(int aIdMovimiento);

        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fInsertarMovimiento")]
        public static extern int fInsertarMovimiento();

        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fEditarMovimiento")]
        public static extern int fEditarMovimiento();

        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fGuardaMovimiento")]
        public static extern int fGuardaMovimiento();

        /// <summary>
        /// The movement cancel entry is fCancelaCambiosMovimiento, not the CancelarModificacion
        /// name the other catalogs use, so a search by that pattern misses it.
        /// </summary>
        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fCancelaCambiosMovimiento")]
        public static extern int fCancelaCambiosMovimiento();

        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fSetDatoMovimiento")]
        public static extern int fSetDatoMovimiento(string aCampo, string aValor);

        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fLeeDatoMovimiento")]
        public static extern int fLeeDatoMovimiento(string aCampo, StringBuilder aValor, int aLen);

        /// <summary>
        /// The filter is keyed by a document id, not a movement id.
        /// </summary>
        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fSetFiltroMovimiento")]
        public static extern int fSetFiltroMovimiento(int aIdDocumento);

        [DllImport("MGWSERVICIOS.DLL", EntryPoint = "fPosPrimerMovimiento")]
        public static extern int fPosPrimerMovimiento();

        /****
         * TIMBRADO
         */
        [DllImport("MGWSERVICIOS.dll", EntryPoint = "fEmitirDocumento")]
        public static extern int fEmitirDocumento(
            string aCodConcepto, 
            string aSerie, 
            double aFolio, 
            string aPassword,
            string aArchivoAdicional);

        /// <summary>
        /// aFormato is a plain int and the folio a double, as in fEmitirDocumento.
        /// </summary>
        [DllImport("MGWSERVICIOS.dll", EntryPoint = "fEntregEnDiscoXML")]
        public static extern int fEntregEnDiscoXML(string aCodConcepto, string aSerie,
                                               double aFolio, int aFormato, string aFormatoAmigable);

        /// <summary>
        /// The UUID comes back in a caller-supplied StringBuilder with no length argument; a
        /// standard-form UUID takes 36 characters, so capacity should cover at least that plus a
        /// terminator.
        /// </summary>
        [DllImport("MGWSERVICIOS.dll", EntryPoint = "fTimbraXML")]
        public static extern int fTimbraXML(
            string aRutaXML, 
            string aCodConcepto, 
            StringBuilder aUUID, 
            string aRutaDDA,
            string aRutaResultado,
            string aPass,
            string aRutaFormato);
    }
}
