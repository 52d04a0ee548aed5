/*
 * Per-company steps used by the synchronization pass: checking a company's configuration element
 * and registering it with the service, starting a session to learn its state, running the upload
 * steps in a fixed order, and writing the session id back into the configuration file. GetSyncType
 * must run before WriteSyncId for the same license, because it fills the SyncIds dictionary that
 * WriteSyncId reads. The dictionary is static and keyed by license, so companies that share a
 * license share one entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Comun;
using SoldeRex;

namespace DalriRen
{
    /// <summary>
    /// Administra la sincronización de subida de cada empresa del archivo de configuración.
    /// </summary>
    public static class SyncAdmin
    {
        /// <summary>
        /// Id de sincronización que dio el servicio a cada licencia.
        /// </summary>
        static Dictionary<string, string> SyncIds = new Dictionary<string, string>();

        /// <summary>
        /// La base de datos de la empresa es el último segmento de su ruta de datos (CRUTADATOS).
        /// </summary>
        public static string ComercialPathToAlias(string aComercialPath)
        {
            // TrimEnd strips trailing separators first so that the last segment is not empty. For
            // example, "C:\\Data\\ctEmpresa\\" becomes "C:\\Data\\ctEmpresa", which splits to
            // "ctEmpresa". Both slash kinds count as separators, and a null path throws.
            return aComercialPath.TrimEnd('\\', '/').Split('\\', '/').Last();
        }

        /// <summary>
        /// Throws on the first of the five required attributes that is missing or blank, naming the
        /// company alias. It then sends the RFC, the razonSocial (an empty element when the
        /// attribute is absent) and the reduced alias to ValidateCompany.
        /// </summary>
        public static void ValidaDatosEmpresa(XElement aEmpresa)
        {
            foreach (var lAtributo in new[] { "id", "alias", "rfc", "licence", "campoHashSync" })
            {
                if (string.IsNullOrWhiteSpace((string)aEmpresa.Attribute(lAtributo)))
                    throw new Exception(string.Format("La empresa [{0}] no tiene el dato [{1}] en el archivo de configuración.", (string)aEmpresa.Attribute("alias"), lAtributo));
            }
            var lEmpresa = new XDocument(new XElement("Empresa",
                new XElement("Rfc", aEmpresa.Attribute("rfc").Value),
                new XElement("RazonSocial", (string)aEmpresa.Attribute("razonSocial")),
                new XElement("Alias", ComercialPathToAlias(aEmpresa.Attribute("alias").Value))));
            ApiInvoke.ValidateCompany(aEmpresa.Attribute("rfc").Value, aEmpresa.Attribute("licence").Value, lEmpresa);
        }

        /// <summary>
        /// Estado de la primera carga en el portal: 0 sin autorizar, 1 autorizada sin compromiso, 2 comprometida.
        /// </summary>
        public static TWeldevoSyncType GetSyncType(XElement aEmpresa)
        {
            var lLicencia = aEmpresa.Attribute("licence").Value;
            // A reply whose root is not SyncronizationsResponse makes Element return null, and the
            // next line throws a NullReferenceException.
            var lRespuesta = XDocument.Parse(ApiInvoke.SynchronizatioBegin(aEmpresa.Attribute("rfc").Value, lLicencia)).Element("SyncronizationsResponse");
            // A non-success reply is thrown with the whole response as its message, and the caller
            // skips the company.
            if (lRespuesta.Element("Success").Value != "1")
                throw new Exception(lRespuesta.ToString(SaveOptions.DisableFormatting));
            // A missing SyncId element is stored as null, which WriteSyncId treats as nothing to
            // write. The indexer overwrites any earlier value for the license.
            SyncIds[lLicencia] = (string)lRespuesta.Element("SyncId");
            // "1" maps to SyncIntialFromCommit and "2" to OnlyDownload. "0", any other value and a
            // missing Status all fall to SyncUndefined.
            switch ((string)lRespuesta.Element("Status"))
            {
                case "1":
                    return TWeldevoSyncType.SyncIntialFromCommit;
                case "2":
                    return TWeldevoSyncType.OnlyDownload;
                default:
                    return TWeldevoSyncType.SyncUndefined;
            }
        }

        /// <summary>
        /// This array differs from the one used in the download phase: index 3 holds campoHashSync,
        /// index 5 the sync mode, index 7 null and index 8 the log flag. The steps run one after
        /// another, and an exception in any of them stops the rest and reaches the caller.
        /// </summary>
        public static void DoSyncUploadSerialize(TWeldevoSyncData aSyncData)
        {
            var lEmpresa = aSyncData.Empresa;
            var lArgs = new object[]
            {
                lEmpresa.Attribute("alias").Value,
                lEmpresa.Attribute("rfc").Value,
                lEmpresa.Attribute("licence").Value,
                lEmpresa.Attribute("campoHashSync").Value,
                (string)lEmpresa.Attribute("saldoMinimoCobranza") ?? "0",
                aSyncData.SyncType,
                (string)lEmpresa.Attribute("fechaMinima") ?? "",
                null,
                (string)lEmpresa.Attribute("enableLog") == "true"
            };
            ForceSyncDocumentoByDate.Ejecuta(lArgs);
            ForceSyncDocumentoByDocument.Ejecuta(lArgs);
            SyncConcepts.Ejecuta(lArgs);
            SyncCustomers.Ejecuta(lArgs);
            SyncDocumento.Ejecuta(lArgs);
            SyncDocumentoAbono.Ejecuta(lArgs);
        }

        /// <summary>
        /// Guarda en el archivo de configuración el id de sincronización que dio el servicio a la empresa.
        /// </summary>
        public static void WriteSyncId(XElement aEmpresa)
        {
            string lSyncId;
            // Writes nothing when GetSyncType has not run for this license or returned no SyncId.
            if (!SyncIds.TryGetValue(aEmpresa.Attribute("licence").Value, out lSyncId) || lSyncId == null)
                return;
            // Reloads the file from disk and saves it whole. Every Empresa with a matching id gets
            // the attribute, and the in-memory element is updated too, so later reads see it.
            var lConfig = XDocument.Load(Const.WeldevoSyncEmpresasPath);
            foreach (var lItem in lConfig.Element("CobraSync").Element("Empresas").Elements("Empresa")
                                         .Where(e => (string)e.Attribute("id") == aEmpresa.Attribute("id").Value))
                lItem.SetAttributeValue("syncId", lSyncId);
            lConfig.Save(Const.WeldevoSyncEmpresasPath);
            aEmpresa.SetAttributeValue("syncId", lSyncId);
        }
    }
}
