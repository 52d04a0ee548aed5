/*
 * Tests of password handling in the settings file. Passwords set through WeldevoEmpresasConfigFile
 * are stored encrypted on disk, read back decrypted after the cache is cleared, and stay readable
 * after being saved a second time. A file whose password does not decrypt is moved to the _old
 * name, and the default settings are used instead.
 */
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using Comun;
using EvveLor;
using Xunit;

namespace CobraSync.Tests
{
    [Collection("Settings")]
    public class SettingsTests
    {
        [Fact]
        public void EncryptedPasswordsReadBackAndBuildSqlConnection()
        {
            Fixture.ResetSettings();
            // The server string carries a port after the comma. Only the connection string built
            // from it is checked.
            WeldevoEmpresasConfigFile.SetSQLConnection("127.0.0.1,14330", "sa", "Clave#Sql1");
            WeldevoEmpresasConfigFile.SetComercialConnection("SUPERVISOR", "Clave#Adm");
            WeldevoEmpresasConfigFile.Save();

            var lSql = XDocument.Load(Const.WeldevoSyncEmpresasPath).Root.Element("AppSettings").Element("SqlServer");
            // The stored attribute must differ from the plain text, while the connection string is
            // still built with the plain password.
            Assert.NotEqual("Clave#Sql1", lSql.Attribute("password").Value);
            Assert.Equal("Data Source=127.0.0.1,14330;User ID=sa;Password=Clave#Sql1;", Const.WeldevoSyncSqlConnectionString);

            // Clearing the cache forces GetConfigDocument to load from disk, so the decrypted
            // values prove the full round trip.
            Fixture.ForgetSettings();
            var lApp = WeldevoEmpresasConfigFile.GetConfigDocument().Root.Element("AppSettings");
            Assert.Equal("Clave#Sql1", lApp.Element("SqlServer").Attribute("password").Value);
            Assert.Equal("Clave#Adm", lApp.Element("Comercial").Attribute("password").Value);

            // Guardado otra vez después de leerlo, el archivo conserva las contraseñas cifradas.
            WeldevoEmpresasConfigFile.Save();
            // Clearing the cache again makes the second read come from the re-saved file. Joining
            // both passwords with "|" checks them in one assertion.
            Fixture.ForgetSettings();
            lApp = WeldevoEmpresasConfigFile.GetConfigDocument().Root.Element("AppSettings");
            Assert.Equal("Clave#Sql1|Clave#Adm", lApp.Element("SqlServer").Attribute("password").Value + "|" + lApp.Element("Comercial").Attribute("password").Value);
        }

        [Fact]
        public void SettingsWithForeignPasswordAreSetAsideForDefaults()
        {
            Fixture.ResetSettings();
            WeldevoEmpresasConfigFile.SetSQLConnection("(local)", "sa", "x");
            WeldevoEmpresasConfigFile.Save();
            var lDoc = XDocument.Load(Const.WeldevoSyncEmpresasPath);
            // Replaces the stored SQL password with a value that the settings code did not
            // encrypt.
            lDoc.Root.Element("AppSettings").Element("SqlServer").SetAttributeValue("password", "dGF3hO1owHwmud0jPBrims2=");
            lDoc.Save(Const.WeldevoSyncEmpresasPath);

            Fixture.ForgetSettings();
            var lApp = WeldevoEmpresasConfigFile.GetConfigDocument().Root.Element("AppSettings");
            // The read still yields servidor "(local)". Meanwhile the file has been moved to the
            // _old name, and nothing remains at the original path.
            Assert.Equal("(local)", lApp.Element("SqlServer").Attribute("servidor").Value);
            Assert.True(File.Exists(Const.WeldevoSyncEmpresasPath.Replace("CobraSyncEmpresas", "CobraSyncEmpresas_old")));
            Assert.False(File.Exists(Const.WeldevoSyncEmpresasPath));

            // Otra vez, con el respaldo anterior ya guardado.
            lDoc.Save(Const.WeldevoSyncEmpresasPath);
            Fixture.ForgetSettings();
            Assert.Equal("(local)", WeldevoEmpresasConfigFile.GetConfigDocument().Root.Element("AppSettings").Element("SqlServer").Attribute("servidor").Value);
            Assert.False(File.Exists(Const.WeldevoSyncEmpresasPath));
        }
    }
}
