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
        static Fixture()
        {
            // Con MONO_IOMAP=all la ruta C:\ProgramData\CobraSync queda como carpetas dentro de la carpeta de trabajo.
            Directory.CreateDirectory(Path.GetDirectoryName(Const.WeldevoSyncEmpresasPath.Replace('\\', '/')));
        }

        public static void ForgetSettings()
        {
            typeof(WeldevoEmpresasConfigFile).GetField("ConfigDocument", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        public static void ResetSettings()
        {
            foreach (var lPath in new[] { Const.WeldevoSyncEmpresasPath, Const.WeldevoSyncEmpresasPath.Replace("CobraSyncEmpresas", "CobraSyncEmpresas_old") })
                if (File.Exists(lPath)) File.Delete(lPath);
            ForgetSettings();
        }
    }
}
