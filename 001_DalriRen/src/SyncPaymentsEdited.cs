/*
 * Pulls edited payments through ApiInvoke.GetPaymentsEdited, reapplies each one in Comercial
 * through the SdkComercial passed in, and reports each outcome with ApiInvoke.PutPayments. For
 * each Pago, the charge documents are first checked to exist and be unlocked. The payment is then
 * turned into a one-row DataTable plus an apply table with one row per Abono, the abono document's
 * existing associations are deleted, and the new amounts are applied with fSaldarDocumento. Errors
 * seen through WeldevoEvents.LastException or thrown exceptions are reported as Resultado 3. The
 * static fields hold the current company and are read by the helpers, so Run must set them first,
 * and concurrent runs share them.
 */
using ComLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Data;
using System.Data.SqlClient;
using Comun;

namespace DalriRen
{
    public static class SyncPaymentsEdited
    {
        /// <summary>
        /// Set at the start of Run and read by WeldevoPaymentError, which tags and reports errors
        /// with them. Values stay from the last run until the next Run overwrites them.
        /// </summary>
        private static string EmpresaRuta = default(string);
        private static string EmpresaRFC = default(string);
        private static string EmpresaLicense = default(string);

        /// <summary>
        /// Alias that fills the {emp_ali} placeholder in query templates, including the currency
        /// lookup made while building the payment table.
        /// </summary>
        private static string lEmpresaAlias = default(string);

        /// <summary>
        /// args must be an object[] with [0] company path, [1] RFC, [2] license, [3] an
        /// SdkComercial and [7] a boxed bool for detailed logging.
        /// </summary>
        public static void Run(object args = null)
        {
            object[] aArgs = args as object[];
            EmpresaRuta = aArgs[0] as string;//Empresa
            EmpresaRFC = aArgs[1] as string;//RFC
            EmpresaLicense = aArgs[2] as string;//Licencia
            SdkComercial lSdk = aArgs[3] as SdkComercial;
            bool lLogInExtremeDetail = (bool)aArgs[7];

            lEmpresaAlias = DalriRen.SyncAdmin.ComercialPathToAlias(EmpresaRuta);

            // Each += adds the handler again, so handlers accumulate if Run is called more than
            // once with the same SDK instance.
            lSdk.onAltaDocumentoErrorEvent += DalriRen.WeldevoEvents.onAltaDocumentoErrorEvent;
            lSdk.onSaldarDocumentoErrorEvent += DalriRen.WeldevoEvents.onSaldarDocumentoErrorEvent;
            lSdk.onSaldarDocumentoAftertEvent += DalriRen.WeldevoEvents.onSaldarDocumentoAfterEvent;

            int lSyncedDocsCount = 0;

            //GET PAYMENTS EDITED
            string lResponseXML = SoldeRex.ApiInvoke.GetPaymentsEdited(EmpresaRFC, EmpresaLicense);
            XDocument lResponseXD = XDocument.Parse(lResponseXML);
            // The first check requires the root element to be Pagos, and the second requires at
            // least one Pago in it. Otherwise the run returns without logging.
            if (!lResponseXD.Elements("Pagos").Any()) return;
            if (!lResponseXD.Element("Pagos").Elements("Pago").Any()) return;

            Log.Info("Sincronizando Pagos editados.");
            foreach (XElement lPago in lResponseXD.Element("Pagos").Elements("Pago"))
            {
                try
                {
                    // Read before any change, so a payment that fails later can still be
                    // identified in the error report.
                    string lPagoId = lPago.Element("DocumentIdBritevex").Value;

                    //validamos si existen los cargos en el sistema
                    int lDocumentoId;
                    // Validation comes before anything is modified. The first missing or locked
                    // charge throws, and the catch at the end of the loop body reports the whole
                    // payment as failed with no association touched. Any exception from
                    // fBuscarIdDocumento is reported as "not registered".
                    foreach (var lAbono in lPago.Element("Abonos").Elements("Abono"))
                    {
                        lDocumentoId = Convert.ToInt32(lAbono.Element("DocumentoId").Value);
                        try
                        {
                            lSdk.fBuscarIdDocumento(lDocumentoId);
                        }
                        catch
                        {
                            throw new Exception(string.Format("Documento de cargo id [{0}] no está registrado.", lDocumentoId));
                        }
                        if (lSdk.fDocumentoBloqueado(lDocumentoId))
                        {
                            throw new Exception(string.Format("Documento de cargo id [{0}] está bloqueado. Validar que no se encuentre abierto en BriteVex Comercial", lDocumentoId));
                        }
                    }

                    // Building the payment table also resolves the currency against the database,
                    // which throws when the SAT key has no match. That error reaches the same
                    // catch and is reported.
                    DataTable lPagoDT = GetPagoDataTable(lPago);
                    DataTable lImpSaldarDT = AplicaPago(lPagoDT, lPago.Element("Abonos"));
                    // The int cast works because the doc_ide column converted the string on
                    // assignment.
                    int lDocumentoAbonoId = (int)lPagoDT.Rows[0]["doc_ide"];

                    //CLEAR PREVIOUS EVENTS
                    DalriRen.WeldevoEvents.Initialize();

                    //LIMPIAR ASOCIACIONES Y USAR EL IMPORTE EXISTENTE (si es que existe)
                    string lCmdText = DalriRen.CommandTexts.DOCUMENT_RELATED_DOCUMENTS;
                    lCmdText = lCmdText.Replace("{emp_ali}", lEmpresaAlias);
                    lCmdText = lCmdText.Replace("{hash_field}", lDocumentoAbonoId.ToString());
                    DataTable lLstAbonosDt = Ado.ExecuteQuery(new SqlCommand(lCmdText));
                    if (lLstAbonosDt != null)
                    {
                        foreach (DataRow lAbonoRow in lLstAbonosDt.Rows)
                        {
                            try
                            {
                                lSdk.fBorrarAsociacion(lAbonoRow["car_cpt"], lAbonoRow["car_ser"], lAbonoRow["car_fol"],
                                lAbonoRow["abo_cpt"], lAbonoRow["abo_ser"], lAbonoRow["abo_fol"]);
                            }
                            catch
                            {
                            }
                        }
                    }
                    // A deletion error is reported and the payment is skipped, before any new
                    // amount is applied.
                    if (DalriRen.WeldevoEvents.LastException != null)
                    {
                        WeldevoPaymentError(DalriRen.WeldevoEvents.LastException, lPagoId);
                        continue;
                    }


                    // Null when the Pago has no Abono elements. The old associations are then
                    // removed, nothing new is applied, and success is still reported.
                    if (lImpSaldarDT != null) {
                        
                          lSdk.fSaldarDocumento(lImpSaldarDT);                        
                    }

                    // After an apply error event, the error is reported and the associations
                    // recorded during this attempt are removed, so no partial links stay. An
                    // exception thrown by fSaldarDocumento itself goes to the outer catch instead,
                    // which reports it without calling BorraAsociaciones.
                    if (DalriRen.WeldevoEvents.LastException != null)
                    {
                        WeldevoPaymentError(DalriRen.WeldevoEvents.LastException, lPagoId);
                        BorraAsociaciones(WeldevoEvents.Asociaciones, lSdk);
                        continue;
                    }


                    // Success message, Resultado 1 with empty error fields. DocumentoId carries
                    // the DocumentIdBritevex value, not serie and folio.
                    XElement lPagoRow = new XElement("PagoResultado",
                        new XElement("Pago",
                        new XElement("PagoId", lPago.Element("PagoId").Value),
                        new XElement("DocumentoId", lPago.Element("DocumentIdBritevex").Value),//document id is the Britevex idfield, not the serie folio field
                        new XElement("Resultado", 1),
                        new XElement("ErrorCodigo", string.Empty),
                        new XElement("ErrorDescripcion", string.Empty)));

                    try
                    {
                        // A failed call or a non-"1" answer is only logged. No error result is
                        // sent back, and the payment is not counted.
                        string lResponseXML2 = SoldeRex.ApiInvoke.PutPayments(EmpresaRFC, EmpresaLicense, new XDocument(lPagoRow));
                        XDocument lResponseXD2 = XDocument.Parse(lResponseXML2);
                        if (lResponseXD2.Element("PaymentsResponse").Element("Success").Value == "1")
                        {
                            lSyncedDocsCount++;
                            if (lLogInExtremeDetail)
                            {
                                Log.Info("Empresa [{0}] pago editado registrado exitosamente id [{1}] en documento [{2} {3} {4}]",
                                    EmpresaRuta, lPagoId, lPagoDT.Rows[0]["cpt_cod"], lPagoDT.Rows[0]["doc_ser"], lPagoDT.Rows[0]["doc_fol"]);
                            }
                        }
                        else
                        {
                            Log.Error("Empresa [{0}] notifica aplicacion del pago editado [{1}]", EmpresaRuta, lResponseXD2.ToString(SaveOptions.DisableFormatting));
                        }
                    }
                    catch (Exception lEx)
                    {
                        if (!lEx.Data.Contains("EmpresaRuta"))
                            lEx.Data.Add("EmpresaRuta", EmpresaRuta);

                        Log.Error(lEx);
                    }
                }
                catch (Exception lEx)
                {
                    // The explicit string conversion yields null when DocumentIdBritevex is
                    // missing, so building the report does not throw inside this catch.
                    WeldevoPaymentError(lEx, (string)lPago.Element("DocumentIdBritevex"));
                }
                

            }
            Log.Info("Se sincronizaron [{0}] Pagos editados.", lSyncedDocsCount);
        }

        /// <summary>
        /// Logs the exception and sends a Resultado "3" message with the exception message as
        /// description and an empty DocumentoId. ErrorCodigo comes from Data["SdkErrNum"], which
        /// must hold a boxed int or the cast throws out of this method, and is 400 when that key is
        /// absent. The response is only parsed, and send failures are logged rather than thrown.
        /// </summary>
        private static void WeldevoPaymentError(Exception aException, string aPagoId)
        {
            if (!aException.Data.Contains("EmpresaRuta"))
                aException.Data.Add("EmpresaRuta", EmpresaRuta);

            Log.Error(aException);

            XElement lPagoRow = new XElement("PagoResultado",
                new XElement("Pago",
                new XElement("PagoId", aPagoId),
                new XElement("DocumentoId", string.Empty),
                new XElement("Resultado", "3"),
                new XElement("ErrorCodigo", aException.Data.Contains("SdkErrNum") ? (int)aException.Data["SdkErrNum"] : 400),
                new XElement("ErrorDescripcion", aException.Message)));

            try
            {
                string lResponseXML2 = SoldeRex.ApiInvoke.PutPayments(EmpresaRFC, EmpresaLicense, new XDocument(lPagoRow));
                XDocument lResponseXD2 = XDocument.Parse(lResponseXML2);
            }
            catch (Exception lEx)
            {
                if (!lEx.Data.Contains("EmpresaRuta"))
                    lEx.Data.Add("EmpresaRuta", EmpresaRuta);

                Log.Error(lEx);
            }
        }

        /// <summary>
        /// Función que borrar la asociacion realizada en tcasociaciones
        /// Su util cuando ocurre error al crear el documento, ya que la asociacion queda registrada (creada) en Comercial
        /// </summary>
        /// <param name="aAsociaciones"></param>
        /// <param name="aSdk"></param>
        public static void BorraAsociaciones(List<TAsociacion> aAsociaciones, SdkComercial aSdk)
        {
            // Each deletion is attempted on its own; a failure is logged and the remaining
            // associations are still processed.
            foreach (TAsociacion asociacion in aAsociaciones)
            {
                try
                {
                    aSdk.fBorrarAsociacion(asociacion.CargoConceptoCodigo, asociacion.CargoDocumentoSerie, asociacion.CargoDocumentoFolio,asociacion.AbonoConceptoCodigo, asociacion.AbonoDocumentoSerie, asociacion.AbonoDocumentoFolio);
                }
                catch (Exception lEx)
                {
                    Log.Error(lEx);
                }
            }

        }        

        /// <summary>
        /// Deletes the document by id and logs a failure instead of throwing it.
        /// </summary>
        public static void BorraDocumentoAbono(int aDocumentoAbonoId, SdkComercial aSdk)
        {
            try
            {
                aSdk.fBorraDocumento(aDocumentoAbonoId);
            }
            catch (Exception lEx)
            {
                Log.Error(lEx);
            }
        }

        /// <summary>
        /// Builds a single-row table from the Pago element. String values are converted to each
        /// column's type on assignment; for example, Folio "125" is stored as 125.0 in doc_fol. A
        /// missing required element throws NullReferenceException, while DocumentoReferencia and
        /// DocumentoObservaciones fall back to empty.
        /// </summary>
        private static DataTable GetPagoDataTable(XElement aPagoElement)
        {
            var lPagoDT = new DataTable();
            lPagoDT.Columns.Clear();

            lPagoDT.Columns.Add("doc_key", typeof(string));//HashField
            lPagoDT.Columns.Add("doc_ide", typeof(int));
            lPagoDT.Columns.Add("cpt_cod", typeof(string));
            lPagoDT.Columns.Add("doc_fec", typeof(DateTime));
            lPagoDT.Columns.Add("doc_hor", typeof(string));
            lPagoDT.Columns.Add("doc_ser", typeof(string));
            lPagoDT.Columns.Add("doc_fol", typeof(Double));
            lPagoDT.Columns.Add("cte_cod", typeof(string));
            lPagoDT.Columns.Add("mon_ide", typeof(string));
            lPagoDT.Columns.Add("doc_tca", typeof(Double));
            lPagoDT.Columns.Add("doc_ref", typeof(string));
            lPagoDT.Columns.Add("doc_obs", typeof(string));
            lPagoDT.Columns.Add("doc_cbb", typeof(string));
            lPagoDT.Columns.Add("doc_cbo", typeof(string));
            lPagoDT.Columns.Add("doc_con", typeof(string));
            lPagoDT.Columns.Add("doc_exp", typeof(string));
            lPagoDT.Columns.Add("doc_met", typeof(string));
            lPagoDT.Columns.Add("doc_cta", typeof(string));
            lPagoDT.Columns.Add("doc_uso", typeof(string));
            lPagoDT.Columns.Add("doc_nop", typeof(string));
            lPagoDT.Columns.Add("doc_tx1", typeof(string));
            lPagoDT.Columns.Add("doc_tx2", typeof(string));
            lPagoDT.Columns.Add("doc_tx3", typeof(string));
            lPagoDT.Columns.Add("doc_dtn", typeof(string));
            lPagoDT.Columns.Add("doc_fx1", typeof(DateTime));
            lPagoDT.Columns.Add("doc_ix1", typeof(double));
            lPagoDT.Columns.Add("doc_ix2", typeof(double));
            lPagoDT.Columns.Add("doc_ix3", typeof(double));
            lPagoDT.Columns.Add("doc_ix4", typeof(double));
            lPagoDT.Columns.Add("doc_net", typeof(Double));


            DataRow lPagoRow = lPagoDT.NewRow();
            // doc_key takes the PagoId, while doc_ide takes the Comercial document id.
            lPagoRow["doc_key"] = aPagoElement.Element("PagoId").Value; //** Doc key used for hashfile
            lPagoRow["doc_ide"] = aPagoElement.Element("DocumentIdBritevex").Value;
            lPagoRow["cpt_cod"] = aPagoElement.Element("ConceptoCodigo").Value;
            lPagoRow["doc_fec"] = Convert.ToDateTime(aPagoElement.Element("PagoFecha").Value);
            lPagoRow["doc_hor"] = aPagoElement.Element("PagoHora").Value;
            lPagoRow["doc_ser"] = aPagoElement.Element("Serie").Value;
            lPagoRow["doc_fol"] = aPagoElement.Element("Folio").Value;
            lPagoRow["cte_cod"] = aPagoElement.Element("ClienteCodigo").Value;
            // The numeric currency id is stored in a string column; AplicaPago's int mon_ide
            // column converts it back.
            lPagoRow["mon_ide"] = getCurrencyByShortName(aPagoElement.Element("MonedaClaveSat").Value);
            lPagoRow["doc_tca"] = Convert.ToDouble(aPagoElement.Element("PagoTipoCambio").Value);
            lPagoRow["doc_ref"] = aPagoElement.Elements("DocumentoReferencia").Any() ? aPagoElement.Element("DocumentoReferencia").Value : string.Empty;
            lPagoRow["doc_obs"] = aPagoElement.Elements("DocumentoObservaciones").Any() ? aPagoElement.Element("DocumentoObservaciones").Value : string.Empty;
            lPagoRow["doc_cbb"] = aPagoElement.Element("CuentaBancoBeneficiarioId").Value;
            lPagoRow["doc_cbo"] = aPagoElement.Element("CuentaBancoOrdenanteId").Value;
            lPagoRow["doc_con"] = string.Empty;
            lPagoRow["doc_exp"] = aPagoElement.Element("LugarExpedicion").Value;
            lPagoRow["doc_met"] = aPagoElement.Element("FomaPagoClave").Value;
            // Fixed values: the account is always "NO IDENTIFICADO", doc_fx1 is today's date, and
            // the four numeric extras are zero.
            lPagoRow["doc_cta"] = "NO IDENTIFICADO";
            lPagoRow["doc_uso"] = aPagoElement.Element("UsoDelCFDi").Value;
            lPagoRow["doc_nop"] = aPagoElement.Element("NumeroOperacion").Value;
            lPagoRow["doc_tx1"] = string.Empty;
            lPagoRow["doc_tx2"] = string.Empty;
            lPagoRow["doc_tx3"] = string.Empty;
            lPagoRow["doc_dtn"] = string.Empty;
            lPagoRow["doc_fx1"] = DateTime.Today;
            lPagoRow["doc_ix1"] = 0;
            lPagoRow["doc_ix2"] = 0;
            lPagoRow["doc_ix3"] = 0;
            lPagoRow["doc_ix4"] = 0;
            lPagoRow["doc_net"] = Convert.ToDouble(aPagoElement.Element("PagoTotal").Value);
            lPagoDT.Rows.Add(lPagoRow);

            return lPagoDT;
        }

        /// <summary>
        /// Returns null when there is no Abono, and the caller then skips applying. Otherwise each
        /// Abono becomes one row that pairs its charge (car_*) with the payment as abono (abo_*)
        /// for AsociacionImporte. For example, two Abono elements with 100 and 50 give two rows
        /// sharing the payment's concept, serie and folio, with abo_imp 100 and 50.
        /// </summary>
        private static DataTable AplicaPago(DataTable aPago, XElement aAbonos)
        {
            if (!aAbonos.Elements("Abono").Any()) return null;

            DataRow lPagoRow = aPago.Rows[0];
            var lImpSaldarDT = new DataTable();
            lImpSaldarDT.Columns.Clear();
            lImpSaldarDT.Columns.Add("doc_key", typeof(string));
            lImpSaldarDT.Columns.Add("car_cpt", typeof(string));
            lImpSaldarDT.Columns.Add("car_ser", typeof(string));
            lImpSaldarDT.Columns.Add("car_fol", typeof(double));
            lImpSaldarDT.Columns.Add("abo_cpt", typeof(string));
            lImpSaldarDT.Columns.Add("abo_ser", typeof(string));
            lImpSaldarDT.Columns.Add("abo_fol", typeof(double));
            lImpSaldarDT.Columns.Add("abo_imp", typeof(double));
            lImpSaldarDT.Columns.Add("mon_ide", typeof(int));


            foreach (var lAbono in aAbonos.Elements("Abono"))
            {
                DataRow lImpTotRow = lImpSaldarDT.NewRow();
                lImpTotRow["doc_key"] = lAbono.Element("DocumentoId").Value;
                lImpTotRow["car_cpt"] = lAbono.Element("ConceptoCodigo").Value;
                lImpTotRow["car_ser"] = lAbono.Element("DocumentoSerie").Value;
                lImpTotRow["car_fol"] = Convert.ToDouble(lAbono.Element("DocumentoFolio").Value);
                lImpTotRow["abo_cpt"] = lPagoRow["cpt_cod"];
                lImpTotRow["abo_ser"] = lPagoRow["doc_ser"];
                lImpTotRow["abo_fol"] = lPagoRow["doc_fol"];
                lImpTotRow["abo_imp"] = Convert.ToDouble(lAbono.Element("AsociacionImporte").Value);
                lImpTotRow["mon_ide"] = lPagoRow["mon_ide"];

                lImpSaldarDT.Rows.Add(lImpTotRow);
            }
            return lImpSaldarDT;
        }

        private static int getCurrencyByShortName(string currencyName)
        {
            int currency = 1;
            try
            {
                string lCmdText = DalriRen.CommandTexts.MONEDAS_EMPRESA_QUERY;
                lCmdText = lCmdText.Replace("{emp_ali}",lEmpresaAlias);
                SqlCommand lCommand = new SqlCommand();
                lCommand.CommandText = lCmdText;
                lCommand.Parameters.AddWithValue("@UNI_MON", currencyName);
                DataTable lResultsDT = Ado.ExecuteQuery(lCommand);

                //No hay registros
                if (lResultsDT == null || lResultsDT.Rows.Count == 0)
                {
                    throw new Exception("La moneda " + currencyName + " No se encuentra registrada en el sistema comercial");
                }
                DataRow lResultRow = lResultsDT.Rows[0];
                currency = int.Parse(lResultRow["CIDMONEDA"].ToString());
                return currency;
            }
            catch (Exception)
            {
                Log.Error("La moneda " + currencyName + " No se encuentra registrada en el sistema comercial");
                throw;
            }
        }
    }

   
}
