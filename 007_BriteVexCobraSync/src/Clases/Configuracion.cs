/*
 * Keeps one lazily loaded copy of the settings XML for the whole process. GetConfigDocument loads
 * it on first use, SetTarea edits the interval in that copy, and Save writes it back to the path
 * the service reads. Changes stay in memory until Save is called.
 */
using System.IO;
using System.Xml.Linq;

namespace BriteVexCobraSync.Clases
{
    public static class Configuracion
    {
        /// <summary>
        /// Null until the first GetConfigDocument call. Later calls return the same instance, so
        /// edits made through it build up.
        /// </summary>
        private static XDocument ConfigDocument = null;

        private static readonly string pathConf = @"C:\ProgramData\CobraSync\CobraSyncEmpresas.xml";

        public static void Save()
        {
            GetConfigDocument().Save(pathConf);
        }

        public static void SetTarea(string aSincronizarCadaMinutos)
        {
            var pXml = GetConfigDocument();
            // Throws if the document lacks any element along this path.
            pXml.Element("CobraSync").Element("AppSettings").Element("SincronizarCadaMinutos").Value = aSincronizarCadaMinutos;
        }

        public static XDocument GetConfigDocument()
        {
            if (ConfigDocument == null) ConfigDocument = Load();
            return ConfigDocument;
        }

        private static XDocument Load()
        {
            if (!File.Exists(pathConf))
            {
                // A missing file yields a default skeleton with a five-minute interval, which the
                // service's switch reads as "5". Nothing is written to disk until Save.
                XElement xml =
                new XElement("CobraSync",
                    new XElement("AppSettings",
                    new XElement("SqlServer",
                            new XAttribute("servidor", ""),
                            new XAttribute("usuario", "sa"),
                            new XAttribute("password", "")
                        ),
                        new XElement("Comercial",
                            new XAttribute("usuario", "SUPERVISOR"),
                            new XAttribute("password", "")
                        ),
                        new XElement("SincronizarCadaMinutos", "5")
                    ),
                new XElement("Empresas")
                );
                return new XDocument(xml);
            }
            else
                return XDocument.Load(pathConf);
        }
    }
}
