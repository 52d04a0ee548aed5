/*
 * Sends the XML file of each fiscal document row returned by FOLIOSFISCALES_QUERY to the service,
 * optionally asking the SDK to write that file to disk first, and marks each document the service
 * accepts with 201. A failing row is logged and skipped, except for UnauthorizedAccessException,
 * which stops the whole run.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Xml.Linq;
using ComLib;
using Comun;
using SoldeRex;

namespace DalriRen
{
    /// <summary>
    /// Envía los archivos XML de los CFDI timbrados (folios digitales marcados con CNOORDEN 200).
    /// </summary>
    public static class SyncArchivos
    {
        /// <summary>
        /// Replaces the 200 that SyncPaymentsSign writes for stamped payments.
        /// </summary>
        const int FOLIO_ENVIADO = 201;

        public static void Run(object[] aArgs)
        {
            string lEmpresaRuta = aArgs[0] as string;
            string lRFC = aArgs[1] as string;
            string lLicencia = aArgs[2] as string;
            SdkComercial lSdk = aArgs[3] as SdkComercial;
            // Index 5 carries the GenerarArchivos application setting as raw text, and it may be
            // null.
            string lGenerarArchivos = aArgs[5] as string;
            string lFechaMinima = aArgs[6] as string;
            int lEnviados = 0;

            string lAlias = SyncAdmin.ComercialPathToAlias(lEmpresaRuta);
            string lQuery = CommandTexts.FOLIOSFISCALES_QUERY.Replace("{emp_ali}", lAlias);
            // {query_date} becomes a single space when no minimum date is set. Otherwise it
            // becomes an AND clause comparing the issue date formatted as yyyy-MM-dd.
            // Convert.ToDateTime uses the current culture and throws outside the loop's try.
            string lDateFilter = " ";
            if (!string.IsNullOrEmpty(lFechaMinima))
                lDateFilter = " AND FORMAT (fol.CFECHAEMI, 'yyyy-MM-dd') >= '" + Convert.ToDateTime(lFechaMinima).ToString("yyyy-MM-dd") + "'";
            DataTable lFolios = Ado.ExecuteQuery(new SqlCommand(lQuery.Replace("{query_date}", lDateFilter)));
            // A null table ends the run without logging.
            if (lFolios == null) return;

            Log.Info("Empresa [{0}], Sincronizando Archivos CFDI.", lEmpresaRuta);
            foreach (DataRow lRow in lFolios.Rows)
            {
                try
                {
                    // Only "true" (in any case) or "1" asks the SDK to write the file. A null
                    // setting matches neither.
                    if (string.Equals(lGenerarArchivos, "true", StringComparison.OrdinalIgnoreCase) || lGenerarArchivos == "1")
                        lSdk.fEntregEnDiscoXML(lRow["cpt_cod"], lRow["doc_ser"], lRow["doc_fol"], lRow["cpt_pla"]);

                    // The file name joins the prefix, series and folio. For example, prefix "P",
                    // series "A" and folio 15 give "PA15.xml" inside the cpt_ent folder.
                    string lArchivo = Path.Combine(lRow["cpt_ent"].ToString(), string.Format("{0}{1}{2}.xml", lRow["cpt_pfj"], lRow["doc_ser"], lRow["doc_fol"]));
                    if (!File.Exists(lArchivo))
                    {
                        Log.Error("Empresa [{0}] no existe el archivo [{1}].", lEmpresaRuta, lArchivo);
                        continue;
                    }
                    var lRespuesta = XDocument.Parse(ApiInvoke.Cfdi(lRFC, lLicencia, XDocument.Load(lArchivo)));
                    // A missing Success element casts to null, so it is logged the same way as a
                    // rejection.
                    if ((string)lRespuesta.Root.Element("Success") != "1")
                    {
                        Log.Error("Empresa [{0}] archivo [{1}] notificacion [{2}]", lEmpresaRuta, lArchivo, lRespuesta.ToString(SaveOptions.DisableFormatting));
                        continue;
                    }
                    var lUpdate = new SqlCommand(CommandTexts.FOLIOSFISCALES_UPDATE.Replace("{emp_ali}", lAlias).Replace("{doc_ids}", Convert.ToInt32(lRow["doc_ide"]).ToString()));
                    lUpdate.Parameters.AddWithValue("@FOL_VAL", FOLIO_ENVIADO);
                    Ado.ExecuteCommand(lUpdate);
                    lEnviados++;
                }
                catch (UnauthorizedAccessException)
                {
                    // The rethrow leaves Run without logging the count, and the caller's
                    // per-company catch handles it.
                    throw;
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }
            }
            Log.Info("Empresa [{0}], se enviaron [{1}] Archivos CFDI.", lEmpresaRuta, lEnviados);
        }
    }
}
