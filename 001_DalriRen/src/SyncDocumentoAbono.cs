/*
 * Reads the company's abono documents from its Comercial database through a query template and
 * turns each row into an XML DocumentoRow. Each row is then sent alone to ApiInvoke.Documents. An
 * MD5 of the row's XML is compared with the hash stored in the database, so unchanged rows can be
 * skipped in OnlyDownload mode. After the API reports success, the new hash is written back with
 * DOCUMENT_UPDATE, and rows with a fiscal UUID also run FOLIOSFISCALES_UPDATE. API failures for
 * one document are logged and skipped, while UnauthorizedAccessException and any error while
 * reading a row stop the whole run.
 */
using ComLib;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Xml.Linq;
using System.Security.Cryptography;
using Comun;
using SoldeRex;

namespace DalriRen
{
    public static class SyncDocumentoAbono
    {
        /// <summary>
        /// args must be an object[] with at least nine entries: [0] company path, [1] RFC, [2]
        /// license, [3] name of the hash column, [5] a TWeldevoSyncType, [6] start date text or
        /// empty, [8] the detailed-logging flag. Entries [5] and [8] are unboxed directly, so a
        /// null or wrongly typed value throws before any query runs.
        /// </summary>
        public static void Ejecuta(object args = null)
        {
            object[] aArgs = args as object[];
            string lEmpresaRuta = aArgs[0] as string;//Empresa
            string lRFC = aArgs[1] as string;//RFC
            string lLicencia = aArgs[2] as string;//Licencia
            string lDocumentosHashField = aArgs[3] as string;//Hash field
            TWeldevoSyncType lSyncType = (TWeldevoSyncType)aArgs[5];//Sync Type
            string lFilterDateStart = aArgs[6] as string;
            bool lLogInExtremeDetail = (bool)aArgs[8];
            int lSyncedDocsCount = 0;
            // Case-insensitive, so a stored hash that differs from the new one only in letter case
            // still counts as unchanged.
            StringComparer lStringComparer = StringComparer.OrdinalIgnoreCase;

            var lParams = new Dictionary<string, object>();

            //1) Get AbonosList
            string lEmpresaRuta_alias = SyncAdmin.ComercialPathToAlias(lEmpresaRuta);
            string lDocQueryText = DalriRen.CommandTexts.DOCUMENT_ABONO_QUERY;
            lDocQueryText = lDocQueryText.Replace("{emp_ali}", lEmpresaRuta_alias);
            lDocQueryText = lDocQueryText.Replace("{hash_field}", lDocumentosHashField);
            // A single space keeps the template valid when no date filter is wanted.
            var lDateFilter = " ";
            // A non-empty start date adds a condition that keeps abonos on or after that day. Both
            // sides are formatted yyyy-MM-dd, so comparing them as text follows date order.
            if (lFilterDateStart != "")
            {
                DateTime lDate = Convert.ToDateTime(lFilterDateStart);
                lDateFilter = " AND FORMAT (abo.CFECHA, 'yyyy-MM-dd') >= '" + lDate.ToString("yyyy-MM-dd") + "'";
            }
            lDocQueryText = lDocQueryText.Replace("{query_date}", lDateFilter);
            var lCommand = new SqlCommand(lDocQueryText);
            DataTable lResultsDT = Ado.ExecuteQuery(lCommand);
            // A null result ends the run without the closing count log.
            if (lResultsDT == null) return;


            Log.Info("Empresa [{0}], Sincronizando Documentos Abonos.", lEmpresaRuta);
            foreach (DataRow lResultRow in lResultsDT.Rows)
            {
                try
                {
                    // These conversions run before any API call. A DBNull or non-numeric value
                    // throws here, and the outer catch rethrows it, which ends the loop for all
                    // remaining documents.
                    int DocIdeField = Convert.ToInt32(lResultRow["abo_ide"]); //DOCUMENT KEY FOR HASH FILE
                    Double lDocHashPend = Convert.ToDouble(lResultRow["abo_pen"]);//PENDIENTE FOR HASH FILE
                    Double lDocHashTot = Convert.ToDouble(lResultRow["abo_tot"]);//TOTAL FOR HASH FILE
                    String lDocHashRecord = lResultRow["hash_record"].ToString().TrimEnd();
                    String lDocHashUUID = lResultRow["cfo_uid"].ToString().TrimEnd();

                    // The children and their order are the hash input. Adding, removing or
                    // reordering an element changes every hash, so every document looks modified
                    // on the next OnlyDownload run.
                    XElement lDocEl = new XElement("DocumentoRow");
                    lDocEl.Add(new XElement("DocumentoId", lResultRow["abo_ide"]));
                    lDocEl.Add(new XElement("DocumentoTipo", lResultRow["abo_tip"]));
                    lDocEl.Add(new XElement("ConceptoCodigo", lResultRow["ccp_cod"]));
                    lDocEl.Add(new XElement("DocumentoSerie", lResultRow["abo_ser"]));
                    lDocEl.Add(new XElement("DocumentoFolio", lResultRow["abo_fol"]));
                    lDocEl.Add(new XElement("DocumentoFecha", lResultRow["abo_fec"]));
                    lDocEl.Add(new XElement("DocumentoFechaVencimiento", lResultRow["abo_fve"]));
                    lDocEl.Add(new XElement("ClienteId", lResultRow["cte_ide"]));
                    lDocEl.Add(new XElement("AgenteId", lResultRow["age_ide"]));
                    lDocEl.Add(new XElement("DocumentoReferencia", lResultRow["abo_ref"]));
                    lDocEl.Add(new XElement("DocumentoObservaciones", lResultRow["abo_obs"]));
                    lDocEl.Add(new XElement("MonedaClaveSat", lResultRow["cmo_sat"]));
                    lDocEl.Add(new XElement("DocumentoTipoCambio", lResultRow["abo_tca"]));
                    lDocEl.Add(new XElement("DocumentoTotal", lResultRow["abo_tot"]));
                    lDocEl.Add(new XElement("DocumentoSaldo", lDocHashPend));
                    lDocEl.Add(new XElement("DocumentoFolioFiscal", lResultRow["cfo_uid"]));
                    lDocEl.Add(new XElement("DocumentoEstatus", lResultRow["abo_edo"]));
                    lDocEl.Add(new XElement("DocumentoFormaPago", lResultRow["abo_mp"]));
                    lDocEl.Add(new XElement("FolioDigitalEstatus", lResultRow["cfo_edo"]));

                    //HASH GENERATION
                    String lNewHash = string.Empty;
                    using (MD5 lMD5Hasher = MD5.Create())
                    {
                        // The hash is taken over unformatted XML before DocumentoVerHash and
                        // Abonos are added, so those two elements never affect it.
                        lNewHash = Comun.HashExtensions.GetMd5Hash(lMD5Hasher, lDocEl.ToString(SaveOptions.DisableFormatting));

                        // Only OnlyDownload compares hashes. Force and every other sync type reach
                        // no skip, so every queried row is sent.
                        if (lSyncType == TWeldevoSyncType.Force)
                        {
                            lDocHashRecord = "#SYNC#";//GUARANTEE SYNC FORCING
                        }
                        else if (lSyncType == TWeldevoSyncType.OnlyDownload)
                        {
                            if (lStringComparer.Compare(lDocHashRecord, lNewHash) == 0)
                            {
                                continue;//Jump to next document loop-cycle, document not modified                        
                            }
                        }
                    }

                    //ADD Otros nodos y HASHFILE DE REVISIÓN
                    lDocEl.Add(new XElement("DocumentoVerHash", lNewHash));
                    // The row goes out with an empty Abonos element, wrapped in a Documentos root,
                    // so each API call carries exactly one document.
                    lDocEl.Add(new XElement("Abonos"));
                    var lExportXMLDoc = new XDocument(new XElement("Documentos", lDocEl));

                    try
                    {
                        //2 Send WebAPI
                        string lResponseXML = SoldeRex.ApiInvoke.Documents(lRFC, lLicencia, lExportXMLDoc);
                        // If the response lacks DocumentsResponse or Success, a
                        // NullReferenceException is thrown, and the general catch below logs it.
                        XDocument lResponseXD = XDocument.Parse(lResponseXML);
                        XElement lResponseRowXML = lResponseXD.Element("DocumentsResponse").Element("Success");
                        if (lResponseRowXML.Value == "1")
                        {
                            lSyncedDocsCount++;
                            if (lLogInExtremeDetail)
                            {
                                Comun.Log.Info("Empresa [{0}] documento abono [concepto {1} folio {2}{3}] sincronizado.", lEmpresaRuta, lResultRow["ccp_cod"], lResultRow["abo_ser"], lResultRow["abo_fol"]);
                            }
                            //sql de actualización (HashFile en Servidor)
                            string lQueryText = DalriRen.CommandTexts.DOCUMENT_UPDATE;
                            lQueryText = lQueryText.Replace("{emp_ali}", lEmpresaRuta_alias);
                            lQueryText = lQueryText.Replace("{hash_field}", lDocumentosHashField);

                            // Storing the new hash lets the next OnlyDownload run skip this row
                            // until its data change.
                            lCommand = new SqlCommand(lQueryText);
                            lCommand.Parameters.AddWithValue("@HASH_VALUE", lNewHash);
                            lCommand.Parameters.AddWithValue("@DOC_IDE", DocIdeField);
                            Ado.ExecuteCommand(lCommand);

                            //UPDATE FOLIO DIGITALES VALIDOS
                            if (lDocHashUUID.Length > 0)
                            {
                                lQueryText = DalriRen.CommandTexts.FOLIOSFISCALES_UPDATE;
                                lQueryText = lQueryText.Replace("{emp_ali}", lEmpresaRuta_alias);
                                // The document id is put into the {doc_ids} placeholder as text,
                                // and @FOL_VAL is passed as 200.
                                lQueryText = lQueryText.Replace("{doc_ids}", DocIdeField.ToString());

                                lCommand = new SqlCommand(lQueryText);
                                lCommand.Parameters.AddWithValue("@FOL_VAL", 200);
                                Ado.ExecuteCommand(lCommand);
                            }
                        }
                        else
                            throw new Exception(lResponseXML);
                    }
                    catch (UnauthorizedAccessException lEx)
                    {
                        // The company path is added to the exception, which is then rethrown. The
                        // outer catch rethrows it again, so an authorization failure stops the
                        // sync for all remaining documents.
                        if (!lEx.Data.Contains("EmpresaRuta"))
                            lEx.Data.Add("EmpresaRuta", lEmpresaRuta);

                        throw lEx;
                    }
                    catch (Exception lEx) 
                    {
                        // Any other failure in sending or in the database updates is logged, and
                        // the loop moves on to the next document.
                        if (!lEx.Data.Contains("EmpresaRuta"))
                            lEx.Data.Add("EmpresaRuta", lEmpresaRuta);

                        Comun.Log.Error(lEx);
                    }

                }
                catch (Exception lEx)
                {
                    // Errors outside the API block, such as bad row values, are tagged with the
                    // company path and end the run.
                    if (!lEx.Data.Contains("EmpresaRuta"))
                        lEx.Data.Add("EmpresaRuta", lEmpresaRuta);

                    throw lEx;
                }

            }
            // Counts only documents the API accepted; skipped and failed rows are not included.
            Comun.Log.Info("Empresa [{0}], se sincronizaron [{1}] Documentos abonos.", lEmpresaRuta, lSyncedDocsCount);
        }
    }
}
