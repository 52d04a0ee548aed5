/*
 * Drives the setup wizard end to end through WizardRunner and checks both what the screens show
 * and what reaches disk. Each test opens a fresh wizard on its own UI thread, reaches a page by
 * clicking "Siguiente", and answers any message box through the runner so the modal loop does not
 * stall the test thread. The shared helpers run in sequence: ToPage2WithCompany clicks
 * "Siguiente", then AddDialog selects adWIZ, then the dialog is accepted. The last test then reads
 * the settings XML and the scheduled-task XML that finishing the wizard writes.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Comun;
using EvveLor;
using Xunit;
using static CobraSync.Tests.SyncFixture;

namespace CobraSync.Tests
{
    /// <summary>
    /// xUnit does not run tests of one collection in parallel, which matters because these tests
    /// share the settings file, the working directory and a process-wide environment variable.
    /// </summary>
    [Collection("Settings")]
    public class WizardTests : IDisposable
    {
        /// <summary>
        /// Captured at construction so Dispose can put the working directory back.
        /// </summary>
        readonly string Folder = Directory.GetCurrentDirectory();
        readonly string Tasks = Path.Combine(Fixture.Bin, "tasks");

        public WizardTests(StandIns aStands)
        {
            // The company values here are the ones later assertions expect back: the RFC and the
            // licence "LIC-WIZ".
            Settings();
            Company("adWIZ", "WIZ010101AAA", "LIC-WIZ");
            // Deleting the folder first means the task XML read at the end can only come from the
            // current test.
            if (Directory.Exists(Tasks)) Directory.Delete(Tasks, true);
            // The last test expects Cobra\CobraComSyncTask.xml under this folder once the wizard
            // finishes.
            Environment.SetEnvironmentVariable("COBRA_TASKS_DIR", Tasks);
        }

        /// <summary>
        /// Undoes any directory change made during the test so it cannot affect the next test.
        /// </summary>
        public void Dispose() { Directory.SetCurrentDirectory(Folder); }

        static T Field<T>(object aForm, string aName) { return WizardRunner.Field<T>(aForm, aName); }

        /// <summary>Opens the add-company dialog with adWIZ chosen.</summary>
        static Form AddDialog(WizardRunner aWizard)
        {
            // Press posts the click and then makes a blocking round trip, so the add dialog can
            // open modally without freezing this thread.
            aWizard.Press(aWizard.Form, "btn002EmpresasAdd");
            // Dialog polls for up to ten seconds and returns null if the dialog never shows, which
            // the next assertion reports.
            var lDialog = aWizard.Dialog(f => f is WeldevoAddEmpresa);
            Assert.NotNull(lDialog);
            aWizard.Ui(() =>
            {
                var lEmpresas = Field<ComboBox>(lDialog, "cbxEmpresa");
                // If no row has emp_nom "adWIZ", FindIndex gives -1 and the combo ends up with
                // nothing selected.
                return lEmpresas.SelectedIndex = lEmpresas.Items.Cast<System.Data.DataRowView>().ToList().FindIndex(r => r["emp_nom"].ToString() == "adWIZ");
            });
            return lDialog;
        }

        static string OpenMessage(WizardRunner aWizard)
        {
            // Checking first for an open message box avoids the ten-second wait inside
            // CloseMessage. A null result means no message appeared, so callers can assert success
            // with Assert.Null.
            return aWizard.Ui(() => Application.OpenForms.Cast<Form>().Any(f => f.GetType().Name == "MessageBoxForm")) ? aWizard.CloseMessage() : null;
        }

        /// <summary>Page 2 with the company adWIZ added through the dialog.</summary>
        static void ToPage2WithCompany(WizardRunner aWizard)
        {
            aWizard.Click("Siguiente");
            Assert.Null(OpenMessage(aWizard));
            // Pages are counted from zero, so 1 is the companies page.
            Assert.Equal(1, aWizard.Page);
            var lDialog = AddDialog(aWizard);
            aWizard.Ui(() =>
            {
                Field<TextBox>(lDialog, "edtLicencia").Text = "LIC-WIZ";
                Field<TextBox>(lDialog, "edtCertificado").Text = "Csd#1";
                return 0;
            });
            aWizard.Press(lDialog, "btnAceptar");
            Assert.Null(OpenMessage(aWizard));
            // Polls for up to 50 × 100 ms = 5 s, since the grid row may appear only after the
            // dialog has closed.
            for (int i = 0; i < 50 && aWizard.Ui(() => aWizard.Control<DataGridView>("grd002Empresas").RowCount) == 0; i++) System.Threading.Thread.Sleep(100);
            Assert.Equal(1, aWizard.Ui(() => aWizard.Control<DataGridView>("grd002Empresas").RowCount));
        }

        [Fact]
        public void OpensWithSettingsAndDiscoveredServer()
        {
            using (var lWizard = new WizardRunner())
            {
                Assert.Equal("127.0.0.1," + StandIns.SqlPort, lWizard.Ui(() => lWizard.Control<ComboBox>("cbx001SQLServer").Text));
                Assert.Contains(@"127.0.0.1\MSSQLSERVER", lWizard.Ui(() => lWizard.Control<ComboBox>("cbx001SQLServer").Items.Cast<string>().ToArray()));
                Assert.Equal(StandIns.SqlPassword, lWizard.Ui(() => lWizard.Control<TextBox>("edt001SQLPassword").Text));
                Assert.Equal(0, lWizard.Page);
            }
        }

        [Fact]
        public void Page1RefusesEmptyFieldsAndWrongSqlLogin()
        {
            using (var lWizard = new WizardRunner())
            {
                lWizard.Set("edt001SQLUser", "");
                lWizard.Click("Siguiente");
                Assert.Equal("El usuario para iniciar sesión en SQLServer es obligatorio.", lWizard.CloseMessage());
                Assert.Equal(0, lWizard.Page);
                lWizard.Set("edt001SQLUser", "sa");
                lWizard.Set("edt001SQLPassword", "mala");
                lWizard.Click("Siguiente");
                Assert.Contains("Login failed for user 'sa'", lWizard.CloseMessage());
                Assert.Equal(0, lWizard.Page);
            }
        }

        [Fact]
        public void Page1ReadsTheCompanyListAndPage2AddsAndDeletesCompanies()
        {
            using (var lWizard = new WizardRunner())
            {
                ToPage2WithCompany(lWizard);
                Assert.Contains(WeldevoWizardConfig.EmpresasPaq.Rows.Cast<System.Data.DataRow>(), r => r["emp_ali"].ToString() == @"C:\Compac\Empresas\adWIZ");
                var lEmpresa = WeldevoEmpresasConfigFile.GetConfigDocument().Root.Element("Empresas").Element("Empresa");
                Assert.Equal("WIZ010101AAA|C:\\Compac\\Empresas\\adWIZ|LIC-WIZ|CTEXTOEXTRA3", string.Join("|", new[] { "rfc", "alias", "licence", "campoHashSync" }.Select(a => lEmpresa.Attribute(a).Value)));
                // The certificate password is stored encrypted. Decrypting it must give back the
                // "Csd#1" typed into the dialog.
                Assert.Equal("Csd#1", lEmpresa.Attribute("certificadoPassword").Value.DecryptAES());

                var lDialog = AddDialog(lWizard);
                // The licence box is still empty, so the required-licence message comes before any
                // duplicate check. After filling it, adding adWIZ again hits the duplicate-company
                // rule.
                lWizard.Press(lDialog, "btnAceptar");
                Assert.Equal("La licencia de BriteVex Cobra es obligatoria.", lWizard.CloseMessage());
                lWizard.Ui(() => Field<TextBox>(lDialog, "edtLicencia").Text = "OTRA");
                lWizard.Ui(() => Field<TextBox>(lDialog, "edtCertificado").Text = "x");
                lWizard.Press(lDialog, "btnAceptar");
                Assert.Equal("La empresa ya está configurada para sincronizar.", lWizard.CloseMessage());
                lWizard.Press(lDialog, "btnCancelar");

                lWizard.Press(lWizard.Form, "btn002EmpresasDel");
                // Deleting asks for confirmation, and it is answered Yes.
                lWizard.CloseMessage(DialogResult.Yes);
                for (int i = 0; i < 50 && lWizard.Ui(() => lWizard.Control<DataGridView>("grd002Empresas").RowCount) > 0; i++) System.Threading.Thread.Sleep(100);
                Assert.Equal(0, lWizard.Ui(() => lWizard.Control<DataGridView>("grd002Empresas").RowCount));
                lWizard.Click("Siguiente");
                Assert.Contains("agrega una empresa para continuar", lWizard.CloseMessage());
                Assert.Equal(1, lWizard.Page);
            }
        }

        [Fact]
        public void Page3And4SaveTheSettingsAndRegisterTheTask()
        {
            using (var lWizard = new WizardRunner())
            {
                ToPage2WithCompany(lWizard);
                lWizard.Click("Siguiente");
                Assert.Equal(2, lWizard.Page);
                lWizard.Ui(() => lWizard.Control<ComboBox>("cbx003SincronizarCada").SelectedValue = 30);
                lWizard.Click("Siguiente");
                Assert.Equal(3, lWizard.Page);
                var lResumen = lWizard.Ui(() => lWizard.Control<TextBox>("edt004Resumen").Text);
                Assert.Contains("Sincronizar la información cada: 30 minutos.", lResumen);
                Assert.Contains("Método Sincronización: Tarea programada", lResumen);
                Assert.Contains("RFC: WIZ010101AAA", lResumen);

                lWizard.Click("Finalizar");
                Assert.Equal("Debe aceptar los términos y condiciones de uso de BriteVex Cobra.", lWizard.CloseMessage());
                // Refusing on the terms leaves the stored interval at "5", so nothing has been
                // saved before the terms check passes.
                Assert.Equal("5", XDocument.Load(Fixture.SettingsFile).Root.Element("AppSettings").Element("SincronizarCadaMinutos").Value);
                lWizard.Ui(() => lWizard.Control<CheckBox>("cbx004AceptaTerminos").Checked = true);
                lWizard.Click("Finalizar");
            }
            // Read only after the runner is disposed, once the wizard has closed and its thread
            // has been joined.
            var lSettings = XDocument.Load(Fixture.SettingsFile).Root;
            Assert.Equal("30 minutos", lSettings.Element("AppSettings").Element("SincronizarCadaMinutos").Value);
            Assert.Equal(StandIns.SqlPassword, lSettings.Element("AppSettings").Element("SqlServer").Attribute("password").Value.DecryptAES());
            Assert.Equal("LIC-WIZ", lSettings.Element("Empresas").Element("Empresa").Attribute("licence").Value);
            var lTask = XDocument.Load(Path.Combine(Tasks, "Cobra", "CobraComSyncTask.xml")).Root;
            // The interval is an ISO 8601 duration: PT30M is 30 minutes, matching the 30 chosen on
            // page 3.
            Assert.Equal("PT30M", lTask.Element("TimeTrigger").Attribute("Interval").Value);
            // The executable path is expected wrapped in double quotes.
            Assert.Equal("\"" + Path.Combine(Fixture.Bin, "CobraComSync.exe") + "\"", lTask.Element("Exec").Attribute("Path").Value);
            Assert.Equal("-h", lTask.Element("Exec").Attribute("Arguments").Value);

            // Abierto otra vez, el asistente muestra el intervalo guardado.
            Fixture.ForgetSettings();
            // ForgetSettings runs first, so the 30 shown here has to be reloaded from the saved
            // file.
            using (var lWizard = new WizardRunner())
                Assert.Equal(30, lWizard.Ui(() => lWizard.Control<ComboBox>("cbx003SincronizarCada").SelectedValue));
        }
    }
}
