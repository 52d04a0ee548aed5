/*
 * Settings shared across the program: the absolute path of the configuration file, the folder of
 * this assembly, a SQL connection string rebuilt from the configuration file on each read, a TCP
 * reachability check for a URL, and the paths of the XSD schemas stored under the application
 * folder.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Xml.Linq;

namespace Comun
{
    public static class Const
    {
        /// <summary>
        /// Archivo de configuración compartido por el conector, el asistente y el servicio. Se fija al iniciar,
        /// porque el SDK cambia el directorio de trabajo.
        /// </summary>
        public static readonly string WeldevoSyncEmpresasPath = Path.GetFullPath(@"C:\ProgramData\CobraSync\CobraSyncEmpresas.xml");

        public static string ApplicationFolder
        {
            // Uses the location of the assembly that contains Const rather than the working
            // directory, so schema paths stay stable.
            get { return Path.GetDirectoryName(typeof(Const).Assembly.Location); }
        }

        public static string WeldevoSyncSqlConnectionString
        {
            get
            {
                // The file is loaded every time the property is read. A missing element or
                // attribute throws a NullReferenceException.
                var lSql = XDocument.Load(WeldevoSyncEmpresasPath).Element("CobraSync").Element("AppSettings").Element("SqlServer");
                var lPassword = lSql.Attribute("password").Value;
                // An empty password is used as is. A non-empty one must be EncryptAES output, or
                // DecryptAES throws.
                return string.Format("Data Source={0};User ID={1};Password={2};",
                    lSql.Attribute("servidor").Value, lSql.Attribute("usuario").Value,
                    lPassword.Length > 0 ? lPassword.DecryptAES() : lPassword);
            }
        }

        public static bool PingHost(string aUrl)
        {
            try
            {
                // Uri supplies the scheme's default port when none is given, for example 443 for
                // https. A malformed URL throws and yields false.
                var lUri = new Uri(aUrl);
                using (var lClient = new TcpClient())
                    return lClient.ConnectAsync(lUri.Host, lUri.Port).Wait(5000) && lClient.Connected;
            }
            catch (Exception)
            {
                return false;
            }
        }

        static string GetSchemaFilename(string aName)
        {
            // For example, "Clientes" gives Schemas\\Clientes.xsd next to the assembly.
            return Path.Combine(ApplicationFolder, "Schemas", aName + ".xsd");
        }

        public static string GetSchemaUnidadesMedidaFilename() { return GetSchemaFilename("UnidadesMedida"); }
        public static string GetSchemaAlmacenesFilename() { return GetSchemaFilename("Almacenes"); }
        public static string GetSchemaProductosFilename() { return GetSchemaFilename("Productos"); }
        public static string GetSchemaAgentesFilename() { return GetSchemaFilename("Agentes"); }
        public static string GetSchemaClientesFilename() { return GetSchemaFilename("Clientes"); }
        public static string GetSchemaDocumentosFilename() { return GetSchemaFilename("Documentos"); }
        public static string GetSchemaSincronizaTodoFilename() { return GetSchemaFilename("SincronizaTodo"); }
    }
}
