/*
 * Lists the synchronization modes and pairs a company's configuration element with the mode chosen
 * for it in the upload and commit phases.
 */
using System.Xml.Linq;

namespace Comun
{
    public enum TWeldevoSyncType
    {
        SyncUndefined,
        SyncIntialFromCommit,
        OnlyUpload,
        OnlyDownload,
        Force,
        ByTime
    }

    public class TWeldevoSyncData
    {
        public XElement Empresa { get; set; }
        public TWeldevoSyncType SyncType { get; set; }
    }
}
