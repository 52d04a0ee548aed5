/*
 * Keeps the sync settings XML as one cached document that is loaded on first use, edited in place
 * by the setters, and written back by Save, plus a small helper that runs a SQL command into a
 * DataTable. GetConfigDocument is the entry point for every reader and writer: on first use it
 * either builds a default tree or loads the file and decrypts its two AppSettings passwords.
 * Setters, AddEmpresa and Delete change only the cached tree, so nothing reaches disk until Save
 * runs. Save encrypts a copy, so the cached tree keeps plain-text passwords while the file holds
 * encrypted ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;
using Comun;

namespace EvveLor
{
    public static class Ado
    {
        /// <summary>
        /// Opens a connection only for this call, binds it to the given command and fills a new
        /// table. When the query yields no rows it returns null rather than an empty table, so
        /// callers must check for null. The connection is disposed on return while the command
        /// still refers to it.
        /// </summary>
        public static System.Data.DataTable executeQuery(System.Data.SqlClient.SqlCommand aCommand, string aConnectionString)
        {
            System.Data.DataTable lrDt = null;
            using (System.Data.SqlClient.SqlConnection lrConn = new System.Data.SqlClient.SqlConnection(aConnectionString))
            {
                lrConn.Open();
                aCommand.Connection = lrConn; 
                using (System.Data.SqlClient.SqlDataAdapter lrAdapater = new System.Data.SqlClient.SqlDataAdapter(aCommand))
                {
                    lrDt = new System.Data.DataTable();
                    lrAdapater.Fill(lrDt);
                    if (lrDt.Rows.Count == 0)
                        lrDt = null;
                }
            }
            return lrDt;
        }
    }

    public static class WeldevoEmpresasConfigFile
    {
        /// <summary>
        /// Shared by every method. It is null until the first GetConfigDocument call and is then
        /// reused, never reloaded.
        /// </summary>
        static XDocument ConfigDocument;

        public static void Save()
        {
            // The copy constructor makes a deep copy, so encrypting the passwords for the file
            // leaves the cached tree in plain text for later reads and saves.
            XDocument xml = new XDocument(WeldevoEmpresasConfigFile.GetConfigDocument());
            XElement xmlApp = xml.Element("CobraSync").Element("AppSettings");
            string comercial_password = xmlApp.Element("Comercial").Attribute("password").Value;
            // An empty commercial password is written as empty, matching DecryptXML, which skips
            // decryption for empty values.
            xmlApp.Element("Comercial").Attribute("password").Value = !string.IsNullOrEmpty(comercial_password) ? comercial_password.EncryptAES() : comercial_password;
            // The SQL password is encrypted even when empty, and DecryptXML likewise decrypts it
            // without a length check.
            xmlApp.Element("SqlServer").Attribute("password").Value = xmlApp.Element("SqlServer").Attribute("password").Value.EncryptAES();
            xml.Save(Const.WeldevoSyncEmpresasPath);
        }

        public static bool Content(int aEmpresaId)
        {
            if (!WeldevoEmpresasConfigFile.GetConfigDocument().Element("CobraSync").Element("Empresas").Elements("Empresa").Any() ) return false;
            // Matches by comparing the id attribute text with the integer's ToString, so 7 matches
            // id="7" but not id="07".
            return WeldevoEmpresasConfigFile.GetConfigDocument().Element("CobraSync").Element("Empresas").Elements("Empresa").Where(e => e.Attribute("id").Value == aEmpresaId.ToString()).Any();
        }

        public static void Delete(int aEmpresaId)
        {
            if (!Content(aEmpresaId)) return;
            // Removes every matching Empresa, so duplicate ids are dropped together. The change
            // stays in memory until Save.
            WeldevoEmpresasConfigFile.GetConfigDocument().Element("CobraSync").Element("Empresas").Elements("Empresa").Where(e => e.Attribute("id").Value == aEmpresaId.ToString()).Remove();
        }

        public static void SetSQLConnection(string aSqlServer, string aSqlUser, string aSqlPassword)
        {
            // Values are stored as given in plain text. Encryption happens only in Save.
            XElement xmlAppSettings = GetConfigDocument().Element("CobraSync").Element("AppSettings"); 
            xmlAppSettings.Element("SqlServer").Attribute("servidor").Value = aSqlServer;
            xmlAppSettings.Element("SqlServer").Attribute("usuario").Value = aSqlUser;
            xmlAppSettings.Element("SqlServer").Attribute("password").Value = aSqlPassword;
        }

        public static void SetComercialConnection(string aUsuario, string aPassword)
        {
            XElement xmlAppSettings = GetConfigDocument().Element("CobraSync").Element("AppSettings");
            xmlAppSettings.Element("Comercial").Attribute("usuario").Value = aUsuario;
            xmlAppSettings.Element("Comercial").Attribute("password").Value = aPassword;
        }

        public static void SetTarea(string aSincronizarCadaMinutos)
        {
            XElement xmlAppSettings = GetConfigDocument().Element("CobraSync").Element("AppSettings");
            // Stored as the raw string with no numeric check. Load writes 5 as the default.
            xmlAppSettings.Element("SincronizarCadaMinutos").Value = aSincronizarCadaMinutos;
        }

        public static void AddEmpresa(TEmpresaItemInfo aEmpresaInfo)
        {
            // Appends without looking for an existing id; Content and Delete are the shown ways to
            // detect or drop one first. The certificate password is trimmed and encrypted here,
            // unlike the AppSettings passwords, so it stays encrypted in the cached tree too.
            XElement XMLEmpresa = new XElement("Empresa",
                        new XAttribute("id", aEmpresaInfo.Id.ToString()),
                        new XAttribute("rfc", aEmpresaInfo.Rfc),
                        new XAttribute("razonSocial", aEmpresaInfo.RazonSocial), 
                        new XAttribute("alias", aEmpresaInfo.Alias),
                        new XAttribute("licence", aEmpresaInfo.Licence),
                        new XAttribute("campoHashSync", aEmpresaInfo.CampoHashSync),
                        new XAttribute("saldoMinimoCobranza", aEmpresaInfo.SaldoMinimoCobranza),
                        new XAttribute("certificadoPassword", aEmpresaInfo.CertificadoPassword.Trim().EncryptAES()),
                        new XAttribute("fechaMinima", aEmpresaInfo.FechaMinima),
                        new XAttribute("enableLog", aEmpresaInfo.EnableLog)
            );
            GetConfigDocument().Element("CobraSync").Element("Empresas").Add(XMLEmpresa);
        }

        public static XDocument GetConfigDocument()
        {
            // Loads lazily on the first call. Later calls return the same instance, so edits from
            // any method are seen by all.
            if (ConfigDocument == null) ConfigDocument = Load();
            return ConfigDocument;
        }

        static XDocument Load()
        {
             // With no file on disk, this returns a default tree held in memory only: server
             // (local), user sa, commercial user SUPERVISOR, empty passwords, sync every 5 minutes
             // and no companies. The tree is written only when Save runs.
             if (!File.Exists(Const.WeldevoSyncEmpresasPath))
            {
                XElement xml = new XElement("CobraSync",
                    new XElement("AppSettings", 
                        new XElement("SqlServer",
                            new XAttribute("servidor", "(local)"), 
                            new XAttribute("usuario", "sa"),
                            new XAttribute("password", "")
                        ),
                       new XElement("Comercial",
                            new XAttribute("usuario", "SUPERVISOR"),
                            new XAttribute("password", "")
                        ),
                        new XElement("SincronizarCadaMinutos","5")
                    ),
                  new XElement("Empresas")
                );
                return new XDocument (xml);
            }else
            {
                return DecryptXML(XDocument.Load(Const.WeldevoSyncEmpresasPath));
            }
        }

        static XDocument DecryptXML(XDocument xml)
        {
            try {
                XElement xmlApp = xml.Element("CobraSync").Element("AppSettings");

                string comercial_password = xmlApp.Element("Comercial").Attribute("password").Value;
                comercial_password = comercial_password.Length > 0 ? comercial_password.DecryptAES() : comercial_password;
                xml.Element("CobraSync").Element("AppSettings").Element("Comercial").Attribute("password").Value = comercial_password;

                string serverpassword = xmlApp.Element("SqlServer").Attribute("password").Value.DecryptAES();
                xml.Element("CobraSync").Element("AppSettings").Element("SqlServer").Attribute("password").Value = serverpassword;
            }catch (Exception ex)
            {
                // If decryption throws, the file is renamed by replacing CobraSyncEmpresas with
                // CobraSyncEmpresas_old in its path, and any earlier backup is deleted first. Load
                // then runs again, and because the file no longer exists it returns the default
                // tree.
                if (File.Exists(Const.WeldevoSyncEmpresasPath))
                {
                    File.Delete(Const.WeldevoSyncEmpresasPath.Replace("CobraSyncEmpresas", "CobraSyncEmpresas_old"));
                    File.Move(Const.WeldevoSyncEmpresasPath, Const.WeldevoSyncEmpresasPath.Replace("CobraSyncEmpresas", "CobraSyncEmpresas_old"));
                    return Load();
                }
            }
            return xml;
        }
    }
    /// <summary>
    /// Plain data carrier read by AddEmpresa. FechaMinima and EnableLog can be set only from within
    /// this assembly.
    /// </summary>
    public class TEmpresaItemInfo
    {
        public int Id { get; set; }
        public string Rfc { get; set; }
        public string RazonSocial { get; set; }
        public string Alias { get; set; }
        public string Licence { get; set; }
        public string CampoHashSync { get; set; }
        public double SaldoMinimoCobranza { get; set; }
        public string CertificadoPassword { get; set; }
        public string FechaMinima { get; internal set; }
        public string EnableLog { get; internal set; }
    }
}
