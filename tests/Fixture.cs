/*
 * Test helpers for the shared settings XML at Const.WeldevoSyncEmpresasPath. WriteSettings writes
 * a minimal file with a chosen interval, ResetSettings deletes that file and its _old backup, and
 * ForgetSettings clears the cached document so the next read comes from disk. Tests call
 * ResetSettings before writing new settings and ForgetSettings after changing the file directly.
 */
using System.IO;
using System.Reflection;
using Comun;
using EvveLor;

namespace CobraSync.Tests
{
    /// <summary>
    /// Ayudas de las pruebas: el archivo de configuración compartido vive en la carpeta de trabajo.
    /// </summary>
    public static class Fixture
    {
        public static readonly string Bin = Path.GetDirectoryName(typeof(Fixture).Assembly.Location);
        public static readonly string SettingsFile = Const.WeldevoSyncEmpresasPath;

        public static void WriteSettings(string aMinutos)
        {
            // aMinutos goes into SincronizarCadaMinutos as raw text, so callers can pass forms
            // such as "5 minutos", "1 hora" or "" to exercise the parsing. Both passwords are left
            // empty.
            File.WriteAllText(SettingsFile, "<CobraSync><AppSettings><SqlServer servidor=\"127.0.0.1\" usuario=\"sa\" password=\"\" />"
                + "<Comercial usuario=\"SUPERVISOR\" password=\"\" /><SincronizarCadaMinutos>" + aMinutos + "</SincronizarCadaMinutos></AppSettings><Empresas /></CobraSync>");
        }

        public static void ForgetSettings()
        {
            // Sets the private static ConfigDocument field of WeldevoEmpresasConfigFile to null by
            // reflection; the settings tests rely on this so that GetConfigDocument reloads the
            // file.
            typeof(WeldevoEmpresasConfigFile).GetField("ConfigDocument", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        public static void ResetSettings()
        {
            // The second path is the _old backup name that SettingsTests expects when a file is
            // set aside, so both files are removed before a clean start.
            foreach (var lPath in new[] { Const.WeldevoSyncEmpresasPath, Const.WeldevoSyncEmpresasPath.Replace("CobraSyncEmpresas", "CobraSyncEmpresas_old") })
                if (File.Exists(lPath)) File.Delete(lPath);
            ForgetSettings();
        }
    }
}
