/*
 * Cancels stamped payments, following the same flow as signing. It fetches the documents the
 * service wants cancelled, checks each against its database row and its lock, cancels through the
 * SDK with the reason and the replacement UUID, and reports a result per document. Run sets static
 * fields that WeldevoPaymentSignCancelError reads, so the helper depends on Run having run first.
 * Unlike signing, nothing is written to the database after a success, and a rejected notification
 * is logged only when detailed logging is on.
 */
using System;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using System.Data.SqlClient;
using Comun;
using ComLib;
namespace DalriRen
{
    public static class SyncPaymentsSignCancel
    {
        /// <summary>
        /// These are set at the start of each Run call and read by the error helper. Being static,
        /// they hold the last company processed.
        /// </summary>
        static string EmpresaRuta ;
        static string EmpresaRFC ;
        static string EmpresaLicense ;
        static string CertificadoContrasena ;

        public static void Run(object args = null)
        {
            // Expects the same eight-element workData layout as signing. A non-array args throws
            // at the next line.
            object[] p_args = args as object[];

            EmpresaRuta = p_args[0] as string;
            EmpresaRFC = p_args[1] as string;
            EmpresaLicense = p_args[2] as string;
            ComLib.SdkComercial sdk = p_args[3] as ComLib.SdkComercial;
            CertificadoContrasena = p_args[4] as string;
            bool LogDetallado = (bool)p_args[7];
            string EmpresaAlias = SyncAdmin.ComercialPathToAlias(EmpresaRuta);
            int resultados = 0;

            // Desencriptar Contraseña de Certificado
            try
            {
                // When decryption throws, the value stays exactly as configured and is passed to
                // the SDK as plain text.
                CertificadoContrasena = EncryptExtension.DecryptAES(CertificadoContrasena).Trim();
                Log.Info("Contraseña Certificado (en cancelar) pagos cargada");
            }
            catch (Exception)
            {
            }

            string xmlData = SoldeRex.ApiInvoke.GetPaymentsCancel(EmpresaRFC, EmpresaLicense);

            XDocument xdoc = XDocument.Parse(xmlData);
            // The rows here are named DocumentoRow, while the signing reply uses Documento.
            if (!xdoc.Elements("Documentos").Any() || !xdoc.Element("Documentos").Elements("DocumentoRow").Any())
                return;

            Log.Info("Sincronizando Cancelar Pagos Timbrados.");
            foreach (var xml in xdoc.Element("Documentos").Elements("DocumentoRow"))
            {
                try
                {
                    string DocumentoId = xml.Element("DocumentoId").Value;
                    // Absent optional elements become empty strings, and the SDK receives those
                    // empty strings.
                    string MotivoCancelacion = (xml.Element("MotivoCancelacion") != null ? xml.Element("MotivoCancelacion").Value : "");
                    string UUIDReemplazo = (xml.Element("UUIDReemplazo") != null ? xml.Element("UUIDReemplazo").Value : "");

                    string strQuery = CommandTexts.CANCELARPAGO_QUERY;
                    strQuery = strQuery.Replace("{emp_ali}", EmpresaAlias);
                    SqlCommand q = new SqlCommand();
                    q.CommandText = strQuery;
                    q.Parameters.AddWithValue("@ABO_IDE", DocumentoId);

                    DataTable dtPago = Ado.ExecuteQuery(q);

                    if (dtPago == null || dtPago.Rows.Count == 0)
                    {
                        WeldevoPaymentSignCancelError(new Exception("Documento ID no encontrado o no es pago del cliente."), DocumentoId);
                        continue;
                    }
                    // A non-numeric DocumentoId throws in Convert.ToInt32, and the outer catch
                    // reports it as an error result.
                    if (sdk.fDocumentoBloqueado(Convert.ToInt32(DocumentoId)))
                    {
                        WeldevoPaymentSignCancelError(new Exception("Documento de abono esta bloqueado por otro usuario."), DocumentoId);
                        continue;
                    }
                    DataRow drPago = dtPago.Rows[0];
                    // Cancellation needs CESCFD "1", a CIDDOCTO other than "0" and CESTADO "2".
                    // The CCANCELADO flag is not checked here.
                    if (drPago["CESCFD"].ToString() != "1")
                    {
                        WeldevoPaymentSignCancelError(new Exception("Concepto de pago no habilitado como CFDi."), DocumentoId);
                        continue;
                    }
                    if (drPago["CIDDOCTO"].ToString() == "0")
                    {
                        WeldevoPaymentSignCancelError(new Exception("Documento no tiene asignado registro fiscal."), DocumentoId);
                        continue;
                    }
                    if (drPago["CESTADO"].ToString() != "2")
                    {
                        WeldevoPaymentSignCancelError(new Exception("Documento debe estar emitido para poder cancelarse."), DocumentoId);
                        continue;
                    }

                    // The id goes to the SDK as text. An SDK exception skips the notification and
                    // is reported as a failure by the outer catch.
                    sdk.fCancelaDocumento(DocumentoId, MotivoCancelacion, UUIDReemplazo, CertificadoContrasena);

                    // These values are used only for the detailed log line below.
                    string ConceptoCodigo = xml.Element("ConceptoCodigo").Value;
                    string DocumentoSerie = xml.Element("DocumentoSerie").Value;
                    double DocumentoFolio = Convert.ToDouble(xml.Element("DocumentoFolio").Value);

                    // Unlike the signing confirmation, this record carries no folio or stamping
                    // date.
                    XElement xmlResult = new XElement("PagoResultado",
                                            new XElement("Pago",
                                                new XElement("DocumentoId", DocumentoId),
                                                new XElement("Resultado", "1"),
                                                new XElement("ErrorCodigo", string.Empty),
                                                new XElement("ErrorDescripcion", string.Empty)));
                    try
                    {
                        string result = SoldeRex.ApiInvoke.PutPaymentsCancel(EmpresaRFC, EmpresaLicense, new XDocument(xmlResult));
                        XDocument xdocResult = XDocument.Parse(result);

                        // A reply without PaymentsCancelResponse or Success throws into the inner
                        // catch.
                        if (xdocResult.Element("PaymentsCancelResponse").Element("Success").Value == "1")
                        {
                            resultados++;
                            if (LogDetallado)
                            {
                                Log.Info("Empresa [{0}] pago cancelado exitosamente id [{1}] en documento [{2} {3} {4}]", EmpresaRuta, DocumentoId, ConceptoCodigo, DocumentoSerie, DocumentoFolio);
                            }

                        }
                        else
                        {
                            // A rejection by the service leaves no trace when detailed logging is
                            // off.
                            if (LogDetallado)
                            {
                                Log.Error("Empresa [{0}] notifica cancelación del pago [{1}]", EmpresaRuta, xdocResult.ToString(SaveOptions.DisableFormatting));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only logged here: no error result is sent for a failed notification.
                        if (!ex.Data.Contains("EmpresaRuta")) ex.Data.Add("EmpresaRuta", EmpresaRuta);
                        Log.Error(ex);
                    }

                }
                catch (Exception ex)
                {
                    if (!ex.Data.Contains("EmpresaRuta")) ex.Data.Add("EmpresaRuta", EmpresaRuta);
                    // The id is read from the XML again because the local DocumentoId is out of
                    // scope here.
                    WeldevoPaymentSignCancelError(ex, xml.Element("DocumentoId").Value);
                    Log.Error(ex);
                }
            }
            Log.Info("Se Cancelaron [{0}] Pagos Timbrados.", resultados);
            
        }

        /// <summary>
        /// Logs the exception and sends a Resultado 0 record through PutPaymentsCancel.
        /// Notification failures are logged and swallowed so that Run keeps looping.
        /// </summary>
        private static void WeldevoPaymentSignCancelError(Exception aException, string aDocumentoId)
        {
            if (!aException.Data.Contains("EmpresaRuta")) aException.Data.Add("EmpresaRuta", EmpresaRuta);
            Log.Error(aException);

            XElement xmlResult = new XElement("PagoResultado",
                                    new XElement("Pago",
                                        new XElement("DocumentoId", aDocumentoId),
                                        new XElement("Resultado", "0"),
                                        new XElement("ErrorCodigo", aException.Data.Contains("SdkErrNum") ?  ((int)aException.Data["SdkErrNum"]):400),
                                        new XElement("ErrorDescripcion", aException.Message)));
            try
            {
                string result =  SoldeRex.ApiInvoke.PutPaymentsCancel(EmpresaRFC, EmpresaLicense, new XDocument(xmlResult));
                // The parse only checks that the reply is XML. Its content is not examined.
                XDocument xdocResult = XDocument.Parse(result);
            }
            catch (Exception ex)
            {
                if (!ex.Data.Contains("EmpresaRuta")) ex.Data.Add("EmpresaRuta", EmpresaRuta);
                Log.Error(ex);
            }
        }
    }
}
