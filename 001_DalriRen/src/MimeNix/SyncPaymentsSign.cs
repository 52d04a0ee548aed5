/*
 * Fetches from the remote API the payment documents waiting to be stamped, checks each one against
 * its database row and its SDK lock state, emits through the SDK the ones that pass, and reports a
 * result for each document back to the API. Run first copies the company path, RFC, license and
 * certificate password into static fields, and WeldevoPaymentSignError reads those fields, so the
 * helper only works after Run has set them. A failed check or an exception raised while preparing
 * or emitting a document goes through WeldevoPaymentSignError, which logs and sends a Resultado 0
 * record, and the loop then moves on to the next document. When the API acknowledges a success,
 * the document's folio is marked with the value 200 in the database.
 */
using System;
using System.Linq;
using System.Xml.Linq;

namespace MimeNix
{
    public static class SyncPaymentsSign
    {
        /// <summary>
        /// Obtiene los pagos por timbrar, los emite y notifica el resultado de cada uno.
        /// </summary>
        /// <param name="args">Parámetros del evento de sincronización</param>
        public static void Run(System.Object args = null)
        {
            // Procesar parametros del evento
            System.Object[] parametrosEvento = args as System.Object[];
            // Indexes 0–4 and 7 follow the workData array built in SyncAll.MainSync. If args is
            // not an object array, parametrosEvento is null and this first index throws outside
            // any try.
            EmpresaRuta = parametrosEvento[0] as System.String;
            EmpresaRFC = parametrosEvento[1] as System.String;
            EmpresaLicense = parametrosEvento[2] as System.String;
            ComLib.SdkComercial lComercialSdk = parametrosEvento[3] as ComLib.SdkComercial;
            SelloPassword = parametrosEvento[4] as string;
            // The unboxing cast needs an array of at least eight elements with a bool at index 7,
            // or it throws before any document is read.
            System.Boolean lLogDetallado = (System.Boolean)parametrosEvento[7];
            // Reduces the company data path to its last folder name, for example
            // "C:\\Empresas\\adDemo\\" gives "adDemo". That name replaces {emp_ali} in every query
            // below.
            System.String lDocumentAlias = DalriRen.SyncAdmin.ComercialPathToAlias(EmpresaRuta);
            System.Int32 lSuccessedSign = 0;
            try
            {
                // When decryption throws (the text is not Base64 or lacks the marker added by
                // EncryptAES), the assignment never happens, so the password is used exactly as
                // configured, untrimmed.
                SelloPassword = Comun.EncryptExtension.DecryptAES(SelloPassword).Trim();
                Comun.Log.Info("Contraseña Certificado pagos cargada");
            }
            catch (Exception)
            {
                // nada, ya estaba en texto plano
            }
            // Llamar rest para obtener los documentos por timbrar
            String lResponsePost = SoldeRex.ApiInvoke.GetPaymentsSign(EmpresaRFC, EmpresaLicense);
            // A malformed or empty reply throws here, outside the loop's try, so the exception
            // goes to the caller's per-company catch.
            XDocument lResponsePostXml = System.Xml.Linq.XDocument.Parse(lResponsePost);
            // Leaves without logging anything when the root is not Documentos or it has no
            // Documento children.
            if (!lResponsePostXml.Elements("Documentos").Any() ||
                !lResponsePostXml.Element("Documentos").Elements("Documento").Any())
            {
                return;
            }
            // iterar en cada uno de los documentos a timbrar
            Comun.Log.Info("Sincronizando Timbrar Pagos.");
            foreach (XElement lPagoNodeSend in lResponsePostXml.Element("Documentos").Elements("Documento"))
            {
                try
                {
                    // Leer propiedades del documento
                    String lDocumentoId = lPagoNodeSend.Element("DocumentoId").Value;
                    String lDocumentCommand = DalriRen.CommandTexts.TIMBRARPAGO_QUERY;
                    lDocumentCommand = lDocumentCommand.Replace("{emp_ali}", lDocumentAlias);
                    // This same command is executed again after emission to reread the row, so it
                    // must keep its text and parameter.
                    System.Data.SqlClient.SqlCommand lCommand = new System.Data.SqlClient.SqlCommand();
                    lCommand.CommandText = lDocumentCommand;
                    lCommand.Parameters.AddWithValue("@ABO_IDE", lDocumentoId);
                    System.Data.DataTable lTablePago = DalriRen.Ado.ExecuteQuery(lCommand);
                    // A null table and an empty table are reported the same way: as an unknown id
                    // or a payment that does not belong to the customer.
                    if (lTablePago == null ||
                        lTablePago.Rows.Count == 0)
                    {
                        WeldevoPaymentSignError(new Exception("Documento ID no encontrado o no es pago del cliente."),
                                                lDocumentoId);
                        continue;
                    }
                    // Verificar si documento esta bloqueado
                    if (lComercialSdk.fDocumentoBloqueado(Convert.ToInt32(lDocumentoId)))
                    {
                        WeldevoPaymentSignError(new Exception("Documento de pago está bloqueado por otro usuario."), lDocumentoId);
                        continue;
                    }
                    // The lock check has already passed at this point. A non-numeric DocumentoId
                    // makes Convert.ToInt32 throw, and the outer catch reports it. The row checks
                    // then run in order, and the first one that fails reports the document and
                    // skips it.
                    System.Data.DataRow lComercialDoc = lTablePago.Rows[0];
                    // A DBNull value becomes "" through ToString, so a missing flag also counts as
                    // not enabled.
                    if (lComercialDoc["CESCFD"].ToString() != "1")
                    {
                        WeldevoPaymentSignError(new Exception("Concepto de pago no habilitado como CFDI."), lDocumentoId);
                        continue;
                    }
                    if (lComercialDoc["CCANCELADO"].ToString() == "1")
                    {
                        WeldevoPaymentSignError(new Exception("Documento está cancelado, no pude emitirse."), lDocumentoId);
                        continue;
                    }
                    if (lComercialDoc["CIDDOCTO"].ToString() == "0")
                    {
                        WeldevoPaymentSignError(new Exception("Documento no tiene asignado registro fiscal."), lDocumentoId);
                        continue;
                    }
                    // CESTADO 3 gives the same message as the CCANCELADO flag, so both paths look
                    // identical to the API.
                    if (lComercialDoc["CESTADO"].ToString() == "3")
                    {
                        WeldevoPaymentSignError(new Exception("Documento está cancelado, no pude emitirse."), lDocumentoId);
                        continue;
                    }
                    // Llave del documento de pago exacto
                    String lDocumentConceptCode = lPagoNodeSend.Element("ConceptoCodigo").Value;
                    String lDocumentSerie = lPagoNodeSend.Element("DocumentoSerie").Value;
                    Double lDocumentFolio = Convert.ToDouble(lPagoNodeSend.Element("DocumentoFolio").Value);
                    // Emitir y timbrar el documento
                    if (lComercialDoc["CESTADO"].ToString() != "2")
                    {
                        // Emission happens only when CESTADO is not 2. A document already in state
                        // 2 goes straight to confirmation with the fol_uid and fec_emi it already
                        // holds. An SDK exception here ends up as an error result through the
                        // outer catch.
                        lComercialSdk.fEmitirDocumento(lDocumentConceptCode, lDocumentSerie, lDocumentFolio, SelloPassword);
                        // Rereads the row so that the fol_uid and fec_emi set by emission go into
                        // the confirmation. If the row is gone, Rows[0] throws into the outer
                        // catch.
                        lComercialDoc = DalriRen.Ado.ExecuteQuery(lCommand).Rows[0];
                    }
                    // Generar XML de confirmación
                    XElement lPagoNodePut = new XElement("PagoResultado",
                                                    new XElement("Pago",
                                                        new XElement("DocumentoId", lDocumentoId),
                                                        new XElement("Resultado", "1"),
                                                        new XElement("DocumentoFolioFiscal", lComercialDoc["fol_uid"].ToString()),
                                                        new XElement("FechaTimbrado", lComercialDoc["fec_emi"].ToString()),
                                                        new XElement("ErrorCodigo", String.Empty),
                                                        new XElement("ErrorDescripcion", String.Empty)));
                    // Llamar rest para notificar de la emisión exitosa
                    try
                    {
                        // Any failure from here on (the call, the parse, a missing element) lands
                        // in the inner catch. That catch only logs: no error result is sent and
                        // the folio is not marked.
                        String lResponsePut = SoldeRex.ApiInvoke.PutPaymentsSign(EmpresaRFC, EmpresaLicense,
                                                                                        new XDocument(lPagoNodePut));
                        XDocument lResponsePutXml = System.Xml.Linq.XDocument.Parse(lResponsePut);
                        // A reply without PaymentsResponse or Success throws a
                        // NullReferenceException into the inner catch rather than reaching the
                        // else branch.
                        if (lResponsePutXml.Element("PaymentsResponse").Element("Success").Value == "1")
                        {
                            // Counts only documents the API acknowledged, not every document that
                            // was emitted.
                            lSuccessedSign++;
                            if (lLogDetallado)
                                Comun.Log.Info("Empresa [{0}] pago timbrado exitosamente id [{1}] en documento [{2} {3} {4}]", EmpresaRuta, lDocumentoId, lDocumentConceptCode, lDocumentSerie, lDocumentFolio);
                            // Actualizar estado de los fol_uid en comercial doc como timbrados API
                            String lCommandDocIdsUpdateSent = DalriRen.CommandTexts.FOLIOSFISCALES_UPDATE;
                            lCommandDocIdsUpdateSent = lCommandDocIdsUpdateSent.Replace("{emp_ali}", lDocumentAlias);
                            // {doc_ids} receives the single document id. SyncArchivos uses the
                            // same template with the value 201.
                            lCommandDocIdsUpdateSent = lCommandDocIdsUpdateSent.Replace("{doc_ids}", lDocumentoId);
                            System.Data.SqlClient.SqlCommand lCommandUpdateSent = new System.Data.SqlClient.SqlCommand(lCommandDocIdsUpdateSent);
                            // 200 is the mark that SyncArchivos looks for before sending the CFDI
                            // file and replacing it with 201.
                            lCommandUpdateSent.Parameters.AddWithValue("@FOL_VAL", 200);
                            DalriRen.Ado.ExecuteCommand(lCommandUpdateSent);
                        }
                        else
                        {
                            // Aqui se supone que nunca va a caer, si se llega a aqui es problemas del webservice
                            Comun.Log.Error("Empresa [{0}] notifica timbrado del pago [{1}]", EmpresaRuta, lResponsePutXml.ToString(SaveOptions.DisableFormatting));
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exception.Data.Add throws on a duplicate key, so the company path is
                        // added only when no earlier handler has added it.
                        if (!ex.Data.Contains("EmpresaRuta"))
                            ex.Data.Add("EmpresaRuta", EmpresaRuta);
                        Comun.Log.Error(ex);
                    }
                }
                catch (Exception ex0)
                {
                    if (!ex0.Data.Contains("EmpresaRuta"))
                        ex0.Data.Add("EmpresaRuta", EmpresaRuta);
                    WeldevoPaymentSignError(ex0, lPagoNodeSend.Element("DocumentoId").Value);
                    Comun.Log.Error(ex0);
                }
            }
            // Logged even when no document succeeded, giving a count of 0.
            Comun.Log.Info("Se timbraron [{0}] Pagos.", lSuccessedSign);
        }


        /// <summary>
        /// Logs the exception, then sends a Resultado 0 record for one document. ErrorCodigo takes
        /// the boxed int stored under SdkErrNum when present, and 400 otherwise. The message text
        /// becomes ErrorDescripcion.
        /// </summary>
        private static void WeldevoPaymentSignError(System.Exception aException, System.String aDocumentoId)
        {
            if (!aException.Data.Contains("EmpresaRuta"))
                aException.Data.Add("EmpresaRuta", EmpresaRuta);
            Comun.Log.Error(aException);
            // Generar XML de error de emisión
            XElement lDocumentXmlNode = new XElement("PagoResultado",
                                            new XElement("Pago",
                                                new XElement("DocumentoId", aDocumentoId),
                                                new XElement("Resultado", "0"),
                                                new XElement("ErrorCodigo", aException.Data.Contains("SdkErrNum") ? (int)aException.Data["SdkErrNum"] : 400),
                                                new XElement("ErrorDescripcion", aException.Message))
                                            );
            // Llamar rest para notificar del error de emisión
            try
            {
                // Failures while notifying are logged and swallowed, so the loop in Run carries on
                // with the next document.
                String lResponsePost = SoldeRex.ApiInvoke.PutPaymentsSign(EmpresaRFC, EmpresaLicense, 
                                                                                new System.Xml.Linq.XDocument(lDocumentXmlNode));
                // The parse only raises on a reply that is not XML, and the catch logs that. The
                // parsed content is not examined.
                XDocument lResponsePostXml = System.Xml.Linq.XDocument.Parse(lResponsePost);
            }
            catch (Exception ex0)
            {
                if (!ex0.Data.Contains("EmpresaRuta"))
                    ex0.Data.Add("EmpresaRuta", EmpresaRuta);
                Comun.Log.Error(ex0);
            }
        }




        // DATOS DEL EVENTO DE SINCRONIZACION
        private static System.String EmpresaRuta;
        /// <summary>
        /// These static fields are shared by every call, so each Run call replaces the previous
        /// company's values before the helper reads them.
        /// </summary>
        private static System.String EmpresaRFC;
        private static System.String EmpresaLicense;
        private static System.String SelloPassword;
        // END
    }
    
    // END
}
