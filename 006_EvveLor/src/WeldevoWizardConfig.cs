/*
 * Runs a four-page setup wizard that loads saved settings and the company list from a shared XML
 * config document, checks the database and accounting logins, and then registers a scheduled task
 * or launches a service installer. On construction a splash is shown while the form is built, SQL
 * Server instances are discovered and controls are filled from the config. Page changes act as
 * checkpoints: each step checks its page and writes accepted values into the config document
 * through WeldevoEmpresasConfigFile, sending the user back to the failing page on error. Finish
 * saves that document and then installs the chosen sync method; an existing task or service
 * disables the other option.
 */
using AdvancedWizardControl.EventArguments;
using CobraApi;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Sql;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Win32.TaskScheduler;

namespace EvveLor
{
    public class WeldevoWizardConfig : Form
    {
        /// <summary>
        /// Full Task Scheduler path, folder plus task name; lookup and registration use it whole,
        /// while deletion goes through the Cobra folder and the task's own name.
        /// </summary>
        private static String WELDEVOSYNC_TASK_NAME = @"Cobra\CobraComSyncTask";
        /// <summary>
        /// Matched by substring when the wizard opens, but exactly when Finish decides whether to
        /// uninstall first.
        /// </summary>
        private static String COBRAASYNC_SERVICE_NAME = @"CobraSync";
        private CobraConfigSplash splash;
        private AdvancedWizardControl.Wizard.AdvancedWizard wizWeldevoSync;
        private AdvancedWizardControl.WizardPages.AdvancedWizardPage pag02WeldevoLicence;
        private AdvancedWizardControl.WizardPages.AdvancedWizardPage pag01DirectorioEmpresas;
        private AdvancedWizardControl.WizardPages.AdvancedWizardPage pag03TareaProgramada;
        private AdvancedWizardControl.WizardPages.AdvancedWizardPage pag04Resumen;
        private System.Windows.Forms.DataGridView grd002Empresas;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ComboBox cbx003SincronizarCada;
        private System.Windows.Forms.Button btn002EmpresasDel;
        private System.Windows.Forms.Button btn002EmpresasAdd;
        /// <summary>
        /// Result of instance discovery; stays null if both discovery attempts fail, which leaves
        /// the server combo empty but still editable.
        /// </summary>
        private System.Data.DataTable mSqlDataSources = null;
        private System.Windows.Forms.TextBox edt004Resumen;
        private System.Windows.Forms.CheckBox cbx004AceptaTerminos;
        private System.Windows.Forms.LinkLabel lbl004TerminosCondiciones;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.TextBox edt001CTIContrasena;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.TextBox edt001CTIUser;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.TextBox edt001SQLPassword;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TextBox edt001SQLUser;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.ComboBox cbx001SQLServer;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.RadioButton rbTareaWindows;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.RadioButton rbServicioWindows;
        private System.Windows.Forms.Label lblEjecucionExe;
        private AdvancedWizardControl.WizardPages.AdvancedWizardPage advancedWizardPage1;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// All setup, including InitializeComponent, happens inside ExecuteSplash, which runs
        /// synchronously up to its await, so the controls exist before the constructor returns.
        /// </summary>
        public WeldevoWizardConfig()
        {
            ExecuteSplash();
        }

        /// <summary>
        /// Shows the splash, starts a three-second sleep on a pool thread, builds and fills the
        /// form on the calling thread, then waits for the sleep before closing the splash. If
        /// loading takes one second, the splash stays two more; if it takes five, the delay has
        /// already ended and the splash closes at once.
        /// </summary>
        public async void ExecuteSplash() {
            ShowSplash();
            System.Threading.Tasks.Task tarea = new System.Threading.Tasks.Task(TimeForSplash);
            tarea.Start();
            InitializeComponent();
            iniciaDatos();
            iniciaControles();
            
            await tarea;
            CloseSplash();
        }

        /// <summary>
        /// Only sets the minimum splash time; it runs on a pool thread, so the UI thread stays free
        /// to build the form.
        /// </summary>
        public void TimeForSplash() {
            Thread.Sleep(3000);
        }

        public void ShowSplash()
        {
            splash = new CobraConfigSplash();
            splash.Show();
        }

        public void CloseSplash() {
            if (splash != null)
                splash.Close();
        }

        /// <summary>
        /// Company entries parsed from the config; the whole list is replaced on each reload and
        /// feeds both the grid and the summary.
        /// </summary>
        private List<TEmpresaItemInfo> EmpresaItemList = null;

        private void iniciaDatos() {
            iniciaDatosEmpresas();
        }

        private void iniciaDatosEmpresas() {
            EmpresaItemList = WeldevoEmpresasConfigFile.GetConfigDocument().Element("CobraSync")
                                                    .Element("Empresas")
                                                    .Elements("Empresa")
                                                    .Select(i => new TEmpresaItemInfo() {
                                                        Id = Convert.ToInt32(i.Attribute("id").Value),
                                                        Rfc = i.Attribute("rfc").Value,
                                                        RazonSocial = i.Attribute("razonSocial").Value,
                                                        Licence = i.Attribute("licence").Value,
                                                        Alias = i.Attribute("alias").Value,
                                                        CampoHashSync = i.Attribute("campoHashSync").Value,
                                                        SaldoMinimoCobranza = Convert.ToDouble(i.Attribute("saldoMinimoCobranza").Value),
                                                        CertificadoPassword = i.Attribute("certificadoPassword").Value
                                                    })
                                                    .ToList();
        }

        /// <summary>
        /// Companies read from the accounting server after the SQL login passes on page one; it is
        /// public and static, so it can be reached without a reference to this form.
        /// </summary>
        public static DataTable EmpresasPaq = null;
        /// <summary>Inicializa los controles de la aplicación.</summary>
        private void iniciaControles() {
            // AppSettings holds the saved SQL, accounting and interval values used to prefill
            // pages one and three.
            XElement config = WeldevoEmpresasConfigFile.GetConfigDocument().Element("CobraSync")
                                                    .Element("AppSettings");
            //
            //Wizard Cobramatic connect
            wizWeldevoSync.BackButtonText = "Atras";
            wizWeldevoSync.NextButtonText = "Siguiente";
            wizWeldevoSync.CancelButtonText = "Cancelar";
            wizWeldevoSync.FinishButtonText = "Finalizar";
            // Wizard events are wired here rather than in the designer, so they exist only after
            // iniciaControles runs.
            wizWeldevoSync.PageChanged += new EventHandler<WizardPageChangedEventArgs>(wizWeldevoSync_PageChanged);
            wizWeldevoSync.Finish += new EventHandler(wizWeldevoSync_Finish);
            wizWeldevoSync.Cancel += new EventHandler(wizWeldevoSync_Cancel);
            //
            //DataGridView Empresas
            try
            {
                // Network discovery can take seconds, hence the wait cursor; any failure is
                // swallowed so the form still opens.
                Cursor.Current = Cursors.WaitCursor;
                SqlDataSourceEnumerator enumerator = SqlDataSourceEnumerator.Instance;
                mSqlDataSources = enumerator.GetDataSources();
                Cursor.Current = Cursors.Default;
            }
            catch { }
            // Falls back to a second discovery when the first returns nothing.
            if (mSqlDataSources == null || mSqlDataSources.Rows.Count == 0)
            {
                try
                {
                    mSqlDataSources = SqlServerInfo.seek();
                }
                catch { }
            }
            
            cbx001SQLServer.Items.Clear();
            if (mSqlDataSources != null && mSqlDataSources.IsInitialized)
            {
                foreach (DataRow row in mSqlDataSources.Rows)
                {
                    // Entries take the form server\instance; for example, SRV01 and SQLEXPRESS
                    // give SRV01\SQLEXPRESS, and a default instance with no name gives SRV01.
                    cbx001SQLServer.Items.Add(row["ServerName"].ToString() + (string.IsNullOrEmpty(row["InstanceName"].ToString()) ? "" : "\\" + row["InstanceName"].ToString()));
                }
            }
            // The saved server is put in the editable text, so a previous configuration reappears
            // even when discovery did not find it.
            cbx001SQLServer.Text = config.Element("SqlServer").Attribute("servidor").Value;
            edt001SQLUser.Text = config.Element("SqlServer").Attribute("usuario").Value;
            edt001SQLPassword.Text = config.Element("SqlServer").Attribute("password").Value;
            edt001CTIUser.Text = config.Element("Comercial").Attribute("usuario").Value;
            edt001CTIContrasena.Text = config.Element("Comercial").Attribute("password").Value;

            //
            DataGridViewTextBoxColumn col0 = new DataGridViewTextBoxColumn();
            // Id stays hidden but is column 0, which the delete handler reads to find the entry to
            // remove.
            col0.HeaderText = "Id";
            col0.DataPropertyName = "Id";
            col0.Visible = false;
            DataGridViewTextBoxColumn col1 = new DataGridViewTextBoxColumn();
            col1.HeaderText = "RFC";
            col1.DataPropertyName = "Rfc";
            DataGridViewTextBoxColumn col2 = new DataGridViewTextBoxColumn();
            col2.HeaderText = "Empresa";
            col2.DataPropertyName = "RazonSocial";
            DataGridViewTextBoxColumn col3 = new DataGridViewTextBoxColumn();
            col3.HeaderText = "BriteVex Cobra Licence";
            col3.DataPropertyName = "Licence";
            grd002Empresas.BackgroundColor = System.Drawing.Color.White;
            grd002Empresas.AllowUserToResizeColumns = false;
            grd002Empresas.AllowUserToResizeRows = false;
            grd002Empresas.AllowUserToAddRows = false;
            grd002Empresas.MultiSelect = false;
            grd002Empresas.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grd002Empresas.ReadOnly = true;
            grd002Empresas.RowHeadersVisible = false;
            // With auto generation off, only the four columns above are shown, each bound through
            // DataPropertyName to a TEmpresaItemInfo property.
            grd002Empresas.AutoGenerateColumns = false;
            grd002Empresas.ScrollBars = ScrollBars.Both;
            grd002Empresas.Columns.Add(col0);
            grd002Empresas.Columns.Add(col1);
            grd002Empresas.Columns.Add(col2);
            grd002Empresas.Columns.Add(col3);
            grd002Empresas.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
            actualizaControlesEmpresa();
            // Keys are minutes. ValueMember makes SelectedValue that int, which WeldevoSyncTask
            // turns into the repetition interval, while Text carries the label that the summary
            // shows and SetTarea stores.
            Dictionary<int, string> list = new Dictionary<int, string>();           
            list.Add(5, "5 minutos");
            list.Add(10, "10 minutos");
            list.Add(15, "15 minutos");
            list.Add(30, "30 minutos");
            list.Add(60, "1 hora");

            cbx003SincronizarCada.DropDownStyle = ComboBoxStyle.DropDownList;
            cbx003SincronizarCada.DisplayMember = "Value";
            cbx003SincronizarCada.ValueMember = "Key";
            cbx003SincronizarCada.DataSource = new BindingSource(list, null);
            cbx003SincronizarCada.SelectedIndex = cbx003SincronizarCada.FindStringExact(WeldevoEmpresasConfigFile.GetConfigDocument().Element("CobraSync")
                                                    .Element("AppSettings")
                                                    .Element("SincronizarCadaMinutos").Value);
            if (cbx003SincronizarCada.SelectedIndex < 0) cbx003SincronizarCada.SelectedIndex = 0;
            // An existing scheduled task disables the service option, so the two sync methods are
            // not both installed.
            using (TaskService ts = new TaskService())
            {
                Microsoft.Win32.TaskScheduler.Task task = ts.GetTask(WELDEVOSYNC_TASK_NAME);
                if (task != null) {
                    rbServicioWindows.Enabled = false;
                    lblEjecucionExe.Text = "Para instalar el servicio de windows, elimine la tarea programada";
                }
            }
            // The task method is the default choice; the service check below may then disable it
            // and choose the service.
            rbTareaWindows.Checked = true;

            	
            // Any service whose name contains the constant counts as installed, is chosen and
            // disables the task option.
            ServiceController service = ServiceController.GetServices()
                                                    .Where(s => s.ServiceName.Contains(COBRAASYNC_SERVICE_NAME))
                                                    .FirstOrDefault();
            if (service != null)
            {
                rbServicioWindows.Checked = true;
                rbTareaWindows.Enabled = false;
                lblEjecucionExe.Text = "Para instalar la tarea, elimine el servicio de windows";
            }

        }

        /// <summary>
        /// Rereads the config each time, so the grid reflects changes made by the add dialog or by
        /// Delete; a new BindingSource rebinds the grid to the new list.
        /// </summary>
        private void actualizaControlesEmpresa()
        {
            iniciaDatosEmpresas();
            grd002Empresas.DataSource = new BindingSource(EmpresaItemList, null);
            grd002Empresas.Refresh();
        }

        /// <summary>
        /// The summary shows the interval label, such as 15 minutos, not the minute key. Clearing
        /// the acceptance box means the user must accept again each time the summary is rebuilt.
        /// </summary>
        private void actualizaControlesResumen()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(String.Format("Sincronizar la información cada: {0}.", cbx003SincronizarCada.Text));
            sb.AppendLine();
            sb.AppendLine(rbServicioWindows.Checked?"Método Sincronización: Servicio Windows":"Método Sincronización: Tarea programada");
            sb.AppendLine();
            sb.AppendLine("Se re iniciará el servicio CobraSync, para tomar la nueva configuración.");
            sb.AppendLine();
            sb.AppendLine("Lista de empresas por sincronizar:");
            foreach (TEmpresaItemInfo ob in EmpresaItemList) {
                sb.AppendLine(String.Format("RFC: {0}\t BriteVex Cobra Licence: {1} \t Campo extra: {2}", ob.Rfc, ob.Licence, ob.CampoHashSync));
            }
            edt004Resumen.Text = sb.ToString();
            cbx004AceptaTerminos.Checked = false;
        }

        /// <summary>
        /// Replaces any existing task: it is deleted from the Cobra folder by its own name, and a
        /// new definition is then registered under the full path with CreateOrUpdate. Errors are
        /// shown and swallowed, so Finish still closes the form afterwards.
        /// </summary>
        private void WeldevoSyncTask()
        {
            try
            {
                using (TaskService ts = new TaskService())
                {
                    Microsoft.Win32.TaskScheduler.Task task = ts.GetTask(WELDEVOSYNC_TASK_NAME);
                    if (task != null)
                    {
                        ts.GetFolder("Cobra").DeleteTask(task.Name, exceptionOnNotExists: true);
                    }
                    TaskDefinition td = ts.NewTask();
                    
                    TimeTrigger trigger = new TimeTrigger();
                    // Starts at midnight today and repeats every selected interval; for example,
                    // key 30 gives runs at 00:00, 00:30 and so on, with missed runs started when
                    // the machine becomes available.
                    trigger.StartBoundary = DateTime.Today;
                    trigger.Repetition.Interval = TimeSpan.FromMinutes(Convert.ToDouble(cbx003SincronizarCada.SelectedValue));
                    // A zero duration makes the repetition continue with no end.
                    trigger.Repetition.Duration = TimeSpan.Zero;
                    trigger.Enabled = true;
                    td.Principal.RunLevel = TaskRunLevel.Highest;

                    td.Settings.Hidden = true;
                    td.Settings.StartWhenAvailable = true;
                    // IgnoreNew skips a run while the previous one is still going, so sync runs
                    // never overlap.
                    td.Settings.MultipleInstances = TaskInstancesPolicy.IgnoreNew;
                    td.Settings.StopIfGoingOnBatteries = false;
                    td.Settings.DisallowStartIfOnBatteries = false;

                    td.RegistrationInfo.Description = "Sincronización de información BriteVex COMERCIAL PREMIUM con BriteVex Cobra.";
                    
                    td.Triggers.Add(trigger);

                    // The path is quoted so a folder with spaces stays one argument; -h is passed
                    // to the sync executable.
                    td.Actions.Add(new ExecAction(String.Format("\"{0}\"", Path.Combine(Comun.Const.ApplicationFolder, "CobraComSync.exe")), "-h", null));
                    ts.RootFolder.RegisterTaskDefinition(WELDEVOSYNC_TASK_NAME, td, TaskCreation.CreateOrUpdate, null, null, TaskLogonType.None, null);
                }
            }
            catch (Exception ex)
            {
                ShowError(ex.Message, "Programar tarea");
            }
        }

        /// <summary>
        /// Hands installation to the service executable's --install switch; Process.Start does not
        /// wait for it to exit. If the file is absent, only a warning is shown and nothing is
        /// installed.
        /// </summary>
        private void CobraSyncServiceInstall()
        {
            if (File.Exists(Comun.Const.ApplicationFolder + @"\ServicioBriteVexCobraSync.exe"))
            {
                Process.Start(Comun.Const.ApplicationFolder + @"\ServicioBriteVexCobraSync.exe", @"--install");
            }
            else
            {
                MessageBox.Show("No fue posible ubicar el servicio en carpeta de binarios: ServicioBriteVexCobraSync.exe," + Environment.NewLine + " favor de validar ya que sin el servicio no es posible sincronizar.", "Instalación del servicio BriteVex CobraSync", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Same check and warning as the install method, but passing --uninstall and waiting for
        /// it to exit, so an install launched next does not run alongside it.
        /// </summary>
        private void CobraSyncServiceUninstall()
        {
            if (File.Exists(Comun.Const.ApplicationFolder + @"\ServicioBriteVexCobraSync.exe"))
            {
                Process.Start(Comun.Const.ApplicationFolder + @"\ServicioBriteVexCobraSync.exe", @"--uninstall").WaitForExit();
            }
            else
            {
                MessageBox.Show("No fue posible ubicar el servicio en carpeta de binarios: ServicioBriteVexCobraSync.exe," + Environment.NewLine + " favor de validar ya que sin el servicio no es posible sincronizar.", "Instalación del servicio BriteVex CobraSync", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// The dialog writes the new company itself; the grid is reloaded only when it closes with
        /// OK.
        /// </summary>
        private void btn002EmpresasAdd_Click(object sender, EventArgs e)
        {
            using (WeldevoAddEmpresa form = new WeldevoAddEmpresa())
            {
                form.ShowDialog();
                if (form.DialogResult == System.Windows.Forms.DialogResult.OK)
                    actualizaControlesEmpresa();
            }
        }

        /// <summary>
        /// MultiSelect is off, so the first selected row is the only one.
        /// </summary>
        private void btn002EmpresasDel_Click(object sender, EventArgs e)
        {
            if (grd002Empresas.SelectedRows.Count == 0)
                return;
            if (MessageBox.Show("¿Desea eliminar la configuración de sincronización de la empresa?", "Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.No)
                return;
            // Column 0 is the hidden Id bound to an int property, so the unboxing cast matches.
            int id = (int)grd002Empresas.SelectedRows[0].Cells[0].Value;
            // Removes the entry by Id from the config document; the grid is then rebuilt from it.
            WeldevoEmpresasConfigFile.Delete(id);
            actualizaControlesEmpresa();
        }

        /// <summary>
        /// Marks the link visited and opens it through the shell's default handler.
        /// </summary>
        private void lbl004TerminosCondiciones_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            var link = (LinkLabel)sender;
            link.LinkVisited = true;
            System.Diagnostics.Process.Start("https://terminos.example/licencia-uso.html");
        }

        /// <summary>Controlador de eventos: Evalúa cada vez que el contenido de
        /// Wizard cambia de página.</summary>
        private void wizWeldevoSync_PageChanged(object sender, WizardPageChangedEventArgs e)
        {
            // Finish is offered only on the last page; with four pages that is index 3.
            wizWeldevoSync.FinishButton = (wizWeldevoSync.WizardPages.Count - 1 == e.PageIndex);
            // Each block fires on arrival at one page index whose designer-set PreviousPage
            // matches. Page one checks run in order: required fields, SQL login and catalog,
            // company list, then accounting login. Any failure shows the message and returns the
            // wizard to page 0 with focus on the field at fault.
            if (e.Page.PreviousPage == 0 && e.PageIndex == 1)
            {
                if (String.IsNullOrWhiteSpace(this.cbx001SQLServer.Text))
                {
                    ShowError("El servidor e instancia SQLServer es obligatorio.", "Conexión SQLServer");
                    wizWeldevoSync.GoToPage(0);
                    cbx001SQLServer.Focus();
                    return;
                }
                if (String.IsNullOrWhiteSpace(this.edt001SQLUser.Text))
                {
                    ShowError("El usuario para iniciar sesión en SQLServer es obligatorio.", "Conexión SQLServer");
                    wizWeldevoSync.GoToPage(0);
                    edt001SQLUser.Focus();
                    return;
                }
                if (String.IsNullOrWhiteSpace(this.edt001SQLPassword.Text))
                {
                    ShowError("La contraseña para iniciar sesión en SQLServer es obligatoria.", "Conexión SQLServer");
                    wizWeldevoSync.GoToPage(0);
                    edt001SQLPassword.Focus();
                    return;
                }

                try
                {
                    // Values are written to the config only after the connection test and company
                    // query succeed, so a failed login never replaces saved settings.
                    validaDatos001SqlConnection(cbx001SQLServer.Text,edt001SQLUser.Text,edt001SQLPassword.Text);
                    EmpresasPaq = GetListaEmpresas();
                    WeldevoEmpresasConfigFile.SetSQLConnection(cbx001SQLServer.Text,edt001SQLUser.Text,edt001SQLPassword.Text);
                }
                catch (Exception ex)
                {
                    ShowError(ex.Message, "Conexión SQLServer");
                    wizWeldevoSync.GoToPage(0);
                    cbx001SQLServer.Focus();
                    return;
                }

                // The accounting password may be empty; only the user code is required.
                if (String.IsNullOrWhiteSpace(this.edt001CTIUser.Text))
                {
                    ShowError("El usuario para iniciar sesión en BriteVex COMERCIAL PREMIUM es obligatorio.", "Conexión COMERCIAL PREMIUM");
                    wizWeldevoSync.GoToPage(0);
                    edt001CTIUser.Focus();
                    return;
                }

                try
                {
                    // An exception from the SDK check is the only failure signal, and its message
                    // is shown as it is.
                    validaDatos001SdkComercial(edt001CTIUser.Text, edt001CTIContrasena.Text);
                    WeldevoEmpresasConfigFile.SetComercialConnection(edt001CTIUser.Text, edt001CTIContrasena.Text);
                }
                catch (Exception ex)
                {
                    ShowError(ex.Message, "Conexión COMERCIAL");
                    wizWeldevoSync.GoToPage(0);
                    edt001CTIUser.Focus();
                    return;
                }
            }

            // Leaving page two needs at least one configured company.
            if (e.Page.PreviousPage == 1 && e.PageIndex == 2)
            {
                if (grd002Empresas.RowCount == 0)
                {
                    ShowError("No hay datos configurados en la vista de empresas, agrega una empresa para continuar.", "Sincronización COMERCIAL & BriteVex Cobra");
                    wizWeldevoSync.GoToPage(1);
                    return;
                }
            }

            if (e.Page.PreviousPage == 2 && e.PageIndex == 3)
            {
                if (!rbServicioWindows.Checked && !rbTareaWindows.Checked) {
                    ShowError("Favor de seleccionar un método de sincronización.", "Sincronización COMERCIAL & BriteVex Cobra");
                    wizWeldevoSync.GoToPage(2);
                    edt001CTIUser.Focus();
                    return;
                }
                // The summary is rebuilt on every arrival at page four, and the interval label is
                // stored in the config at the same moment.
                actualizaControlesResumen();
                WeldevoEmpresasConfigFile.SetTarea(cbx003SincronizarCada.Text);
            }
        }

        /// <summary>
        /// Needs the acceptance box, then saves the config document before installing, so the
        /// installed sync reads the new settings. Both radio branches are tested separately, but
        /// radio buttons in one container allow at most one to be checked.
        /// </summary>
        private void wizWeldevoSync_Finish(object sender, System.EventArgs e)
        {
            if (!cbx004AceptaTerminos.Checked)
            {
                ShowError("Debe aceptar los términos y condiciones de uso de BriteVex Cobra.", "Aceptar terminos de uso");
                return;
            }

            WeldevoEmpresasConfigFile.Save();
            if (rbServicioWindows.Checked) {
                //Validar si existe servicio instalado si es así Desinstalarlo primero
                IEnumerable<ServiceController> services = ServiceController.GetServices()
                                                        .Where(s => s.ServiceName == COBRAASYNC_SERVICE_NAME);
                // Exact name match here; an existing service is uninstalled before the new install
                // is launched.
                if (services != null && services.Any()) {
                    CobraSyncServiceUninstall();
                    CobraSyncServiceInstall();
                }
                else {
                    CobraSyncServiceInstall();
                }
            }
            
            if (rbTareaWindows.Checked) {
                WeldevoSyncTask();
            }
            // The form closes whether or not installation succeeded, because failures are only
            // reported.
            this.Close();

        }

        private void wizWeldevoSync_Cancel(object sender, EventArgs e)
        {
            this.Close();
        }

        
        /// <summary>Mostrar cuadro de dialogo (Message Box) de error (Advertencia).</summary>
        private void ShowError(string aMessage, string aCaption, params object[] aArgs)
        {
            // aMessage is used as a format string over aArgs.
            MessageBox.Show(String.Format(aMessage, aArgs), aCaption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

 
        
        /// <summary>
        /// Built again on every read from the current text boxes, using SQL authentication against
        /// master, so the validation and company queries always use what is on screen.
        /// </summary>
        private string SQLConnectionString {
            get {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
                builder.DataSource = cbx001SQLServer.Text;
                builder.InitialCatalog = "master";
                builder.UserID = edt001SQLUser.Text;
                builder.Password = edt001SQLPassword.Text;
                return builder.ConnectionString;
            }
        }

        /// <summary>
        /// Reads the database names from master and throws the same error when no table comes back
        /// or when no row is named CompacWAdmin. The exception is caught by the page-change
        /// handler. The connection comes from SQLConnectionString, which reads the same controls
        /// whose values are passed here.
        /// </summary>
        private void validaDatos001SqlConnection(string aSQLServer, string aSQLUser, string aSQLPassword)
        {
            SqlCommand command = new SqlCommand();
            command.CommandText = "SELECT name FROM master.dbo.sysdatabases";
            using (DataTable result = Ado.executeQuery(command, SQLConnectionString))
            {
                if (result == null) throw new Exception("No se encuentra la base de datos general de BriteVex COMERCIAL [CompacWAdmin] en el servidor especificado. ");
                // The comparison is exact and case-sensitive.
                var query = result.AsEnumerable().Where(x => x.Field<string>("name") == "CompacWAdmin");
                if (!query.Any()) throw new Exception("No se encuentra la base de datos general de BriteVex COMERCIAL [CompacWAdmin] en el servidor especificado. ");
            }
        }

        /// <summary>
        /// Starts and at once ends an SDK session with the given credentials; if neither call
        /// throws, the login counts as valid.
        /// </summary>
        private void validaDatos001SdkComercial(string aUsuario, string aContrasena)
        {
            ComLib.SdkComercial Sdk = new ComLib.SdkComercial();
            Sdk.fInicializaSdk(aUsuario, aContrasena);
            Sdk.fTerminaSdk();
        }

        /// <summary>
        /// Reads the master company table (ids above 1, ordered by name), then queries
        /// admParametros in each company's own database and merges the rows into one table with
        /// columns emp_ide, emp_nom, emp_rfc, emp_ali and emp_res. The first non-null detail table
        /// becomes the result and later rows are imported into it. Companies whose query returns
        /// null are skipped, and null is returned if nothing comes back.
        /// </summary>
        private DataTable GetListaEmpresas()
        {
            String sql = "SELECT * FROM CompacWAdmin.dbo.Empresas WHERE CIDEMPRESA>1 ORDER BY CNOMBREEMPRESA";
            SqlCommand command = new SqlCommand(sql);
            DataTable dtEmpresas = Ado.executeQuery(command, SQLConnectionString);
            if (dtEmpresas == null)
                return null;
            DataTable result = null;
            foreach (DataRow dr in dtEmpresas.Rows)
            {
                // The database name is the last segment of the data path; for example,
                // D:\Datos\Empresas\adEMPRESA1 gives adEMPRESA1. TrimEnd first removes trailing
                // padding.
                string COMERCIALFullPath = dr["CRUTADATOS"].ToString().TrimEnd();
                string COMERCIALFolder = COMERCIALFullPath.Substring(COMERCIALFullPath.LastIndexOf('\\') + 1);
                sql = @"SELECT 
                          CIDEMPRESA AS emp_ide,
                          CNOMBREEMPRESA AS emp_nom,
                          CRFCEMPRESA AS emp_rfc,
                          '{alias}' AS emp_ali,
                          '{respaldo}' AS emp_res
                        FROM [{emp_ali}].dbo.admParametros";
                // The path values go inside string literals, so single quotes are doubled; the
                // folder goes inside brackets, so ] is doubled.
                sql = sql.Replace("{alias}", dr["CRUTADATOS"].ToString().Replace("'", "''"));
                sql = sql.Replace("{respaldo}", dr["CRUTARESPALDOS"].ToString().Replace("'", "''"));
                sql = sql.Replace("{emp_ali}", COMERCIALFolder.Replace("]", "]]"));
                DataTable dtDetalleEmpresa = Ado.executeQuery(new SqlCommand(sql), SQLConnectionString);
                if (dtDetalleEmpresa == null)
                    continue;
                else if (result == null)
                    result = dtDetalleEmpresa;
                else
                {
                    foreach (DataRow dr2 in dtDetalleEmpresa.Rows)
                    {
                        // ImportRow copies by column name, and every detail query uses the same
                        // aliases, so the rows line up.
                        result.ImportRow(dr2);
                    }
                }
            }
            return result;
        }



        /// <summary>
        /// Releases the designer components before the base form cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        #region Windows Form Designer generated code

        /// <summary>
        /// Designer layout: pages are added to WizardPages in the order 01, 02, 03, 04, giving
        /// indices 0 to 3 that the page-change handler relies on, and each page's PreviousPage is
        /// set to the index before it. The English button captions set here are replaced in
        /// iniciaControles.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WeldevoWizardConfig));
            this.wizWeldevoSync = new AdvancedWizardControl.Wizard.AdvancedWizard();
            this.pag03TareaProgramada = new AdvancedWizardControl.WizardPages.AdvancedWizardPage();
            this.lblEjecucionExe = new System.Windows.Forms.Label();
            this.rbTareaWindows = new System.Windows.Forms.RadioButton();
            this.label7 = new System.Windows.Forms.Label();
            this.rbServicioWindows = new System.Windows.Forms.RadioButton();
            this.label2 = new System.Windows.Forms.Label();
            this.cbx003SincronizarCada = new System.Windows.Forms.ComboBox();
            this.pag02WeldevoLicence = new AdvancedWizardControl.WizardPages.AdvancedWizardPage();
            this.btn002EmpresasDel = new System.Windows.Forms.Button();
            this.btn002EmpresasAdd = new System.Windows.Forms.Button();
            this.grd002Empresas = new System.Windows.Forms.DataGridView();
            this.pag01DirectorioEmpresas = new AdvancedWizardControl.WizardPages.AdvancedWizardPage();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.edt001CTIContrasena = new System.Windows.Forms.TextBox();
            this.label6 = new System.Windows.Forms.Label();
            this.edt001CTIUser = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.edt001SQLPassword = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.edt001SQLUser = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.cbx001SQLServer = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.pag04Resumen = new AdvancedWizardControl.WizardPages.AdvancedWizardPage();
            this.lbl004TerminosCondiciones = new System.Windows.Forms.LinkLabel();
            this.cbx004AceptaTerminos = new System.Windows.Forms.CheckBox();
            this.edt004Resumen = new System.Windows.Forms.TextBox();
            this.advancedWizardPage1 = new AdvancedWizardControl.WizardPages.AdvancedWizardPage();
            this.wizWeldevoSync.SuspendLayout();
            this.pag03TareaProgramada.SuspendLayout();
            this.pag02WeldevoLicence.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.grd002Empresas)).BeginInit();
            this.pag01DirectorioEmpresas.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.pag04Resumen.SuspendLayout();
            this.SuspendLayout();
            // 
            // wizWeldevoSync
            // 
            this.wizWeldevoSync.BackButtonEnabled = false;
            this.wizWeldevoSync.BackButtonText = "< Back";
            this.wizWeldevoSync.ButtonLayout = AdvancedWizardControl.Enums.ButtonLayoutKind.CenterCancelPlacement;
            this.wizWeldevoSync.ButtonsVisible = true;
            this.wizWeldevoSync.CancelButton = true;
            this.wizWeldevoSync.CancelButtonText = "&Cancel";
            this.wizWeldevoSync.Controls.Add(this.pag01DirectorioEmpresas);
            this.wizWeldevoSync.Controls.Add(this.pag03TareaProgramada);
            this.wizWeldevoSync.Controls.Add(this.pag02WeldevoLicence);
            this.wizWeldevoSync.Controls.Add(this.pag04Resumen);
            this.wizWeldevoSync.CurrentPageIsFinishPage = false;
            this.wizWeldevoSync.Dock = System.Windows.Forms.DockStyle.Fill;
            this.wizWeldevoSync.FinishButton = true;
            this.wizWeldevoSync.FinishButtonEnabled = true;
            this.wizWeldevoSync.FinishButtonText = "&Finish";
            this.wizWeldevoSync.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.wizWeldevoSync.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F);
            this.wizWeldevoSync.HelpButton = false;
            this.wizWeldevoSync.HelpButtonText = "&Help";
            this.wizWeldevoSync.Location = new System.Drawing.Point(0, 0);
            this.wizWeldevoSync.Name = "wizWeldevoSync";
            this.wizWeldevoSync.NextButtonEnabled = true;
            this.wizWeldevoSync.NextButtonText = "Next >";
            this.wizWeldevoSync.Padding = new System.Windows.Forms.Padding(1);
            this.wizWeldevoSync.ProcessKeys = false;
            this.wizWeldevoSync.Size = new System.Drawing.Size(594, 332);
            this.wizWeldevoSync.TabIndex = 0;
            this.wizWeldevoSync.TouchScreen = false;
            this.wizWeldevoSync.WizardPages.Add(this.pag01DirectorioEmpresas);
            this.wizWeldevoSync.WizardPages.Add(this.pag02WeldevoLicence);
            this.wizWeldevoSync.WizardPages.Add(this.pag03TareaProgramada);
            this.wizWeldevoSync.WizardPages.Add(this.pag04Resumen);
            // 
            // pag03TareaProgramada
            // 
            this.pag03TareaProgramada.Controls.Add(this.lblEjecucionExe);
            this.pag03TareaProgramada.Controls.Add(this.rbTareaWindows);
            this.pag03TareaProgramada.Controls.Add(this.label7);
            this.pag03TareaProgramada.Controls.Add(this.rbServicioWindows);
            this.pag03TareaProgramada.Controls.Add(this.label2);
            this.pag03TareaProgramada.Controls.Add(this.cbx003SincronizarCada);
            this.pag03TareaProgramada.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pag03TareaProgramada.Header = true;
            this.pag03TareaProgramada.HeaderBackgroundColor = System.Drawing.Color.White;
            this.pag03TareaProgramada.HeaderFont = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
            this.pag03TareaProgramada.HeaderImage = ((System.Drawing.Image)(resources.GetObject("pag03TareaProgramada.HeaderImage")));
            this.pag03TareaProgramada.HeaderImageVisible = true;
            this.pag03TareaProgramada.HeaderTitle = "Paso 3: Programar tarea de sincronización";
            this.pag03TareaProgramada.Location = new System.Drawing.Point(1, 1);
            this.pag03TareaProgramada.Name = "pag03TareaProgramada";
            this.pag03TareaProgramada.PreviousPage = 1;
            this.pag03TareaProgramada.Size = new System.Drawing.Size(592, 304);
            this.pag03TareaProgramada.SubTitle = "Especificar la frecuencia con que se realizará la sincronización.";
            this.pag03TareaProgramada.SubTitleFont = new System.Drawing.Font("Tahoma", 8F);
            this.pag03TareaProgramada.TabIndex = 3;
            // 
            // lblEjecucionExe
            // 
            this.lblEjecucionExe.AutoSize = true;
            this.lblEjecucionExe.ForeColor = System.Drawing.Color.LightSeaGreen;
            this.lblEjecucionExe.Location = new System.Drawing.Point(189, 141);
            this.lblEjecucionExe.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.lblEjecucionExe.Name = "lblEjecucionExe";
            this.lblEjecucionExe.Size = new System.Drawing.Size(0, 13);
            this.lblEjecucionExe.TabIndex = 6;
            // 
            // rbTareaWindows
            // 
            this.rbTareaWindows.AutoSize = true;
            this.rbTareaWindows.Location = new System.Drawing.Point(185, 117);
            this.rbTareaWindows.Margin = new System.Windows.Forms.Padding(2);
            this.rbTareaWindows.Name = "rbTareaWindows";
            this.rbTareaWindows.Size = new System.Drawing.Size(112, 17);
            this.rbTareaWindows.TabIndex = 5;
            this.rbTareaWindows.TabStop = true;
            this.rbTareaWindows.Text = "Tarea de windows";
            this.rbTareaWindows.UseVisualStyleBackColor = true;
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(30, 94);
            this.label7.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(131, 13);
            this.label7.TabIndex = 4;
            this.label7.Text = "Método de sincronización:";
            // 
            // rbServicioWindows
            // 
            this.rbServicioWindows.AutoSize = true;
            this.rbServicioWindows.Location = new System.Drawing.Point(185, 91);
            this.rbServicioWindows.Margin = new System.Windows.Forms.Padding(2);
            this.rbServicioWindows.Name = "rbServicioWindows";
            this.rbServicioWindows.Size = new System.Drawing.Size(122, 17);
            this.rbServicioWindows.TabIndex = 3;
            this.rbServicioWindows.TabStop = true;
            this.rbServicioWindows.Text = "Servicio de windows";
            this.rbServicioWindows.UseVisualStyleBackColor = true;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(23, 174);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(157, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "Sincronizar la informacion cada:";
            // 
            // cbx003SincronizarCada
            // 
            this.cbx003SincronizarCada.FormattingEnabled = true;
            this.cbx003SincronizarCada.Location = new System.Drawing.Point(185, 172);
            this.cbx003SincronizarCada.Name = "cbx003SincronizarCada";
            this.cbx003SincronizarCada.Size = new System.Drawing.Size(146, 21);
            this.cbx003SincronizarCada.TabIndex = 1;
            // 
            // pag02WeldevoLicence
            // 
            this.pag02WeldevoLicence.Controls.Add(this.btn002EmpresasDel);
            this.pag02WeldevoLicence.Controls.Add(this.btn002EmpresasAdd);
            this.pag02WeldevoLicence.Controls.Add(this.grd002Empresas);
            this.pag02WeldevoLicence.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pag02WeldevoLicence.Header = true;
            this.pag02WeldevoLicence.HeaderBackgroundColor = System.Drawing.Color.White;
            this.pag02WeldevoLicence.HeaderFont = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
            this.pag02WeldevoLicence.HeaderImage = ((System.Drawing.Image)(resources.GetObject("pag02WeldevoLicence.HeaderImage")));
            this.pag02WeldevoLicence.HeaderImageVisible = true;
            this.pag02WeldevoLicence.HeaderTitle = "Paso 2: Agregar/eliminar empresas a la sincronización.";
            this.pag02WeldevoLicence.Location = new System.Drawing.Point(1, 1);
            this.pag02WeldevoLicence.Name = "pag02WeldevoLicence";
            this.pag02WeldevoLicence.PreviousPage = 0;
            this.pag02WeldevoLicence.Size = new System.Drawing.Size(592, 304);
            this.pag02WeldevoLicence.SubTitle = "Agregar/eliminar empresas de BriteVex y capturar los datos de configuración";
            this.pag02WeldevoLicence.SubTitleFont = new System.Drawing.Font("Tahoma", 8F);
            this.pag02WeldevoLicence.TabIndex = 2;
            // 
            // btn002EmpresasDel
            // 
            this.btn002EmpresasDel.Location = new System.Drawing.Point(181, 241);
            this.btn002EmpresasDel.Name = "btn002EmpresasDel";
            this.btn002EmpresasDel.Size = new System.Drawing.Size(150, 23);
            this.btn002EmpresasDel.TabIndex = 3;
            this.btn002EmpresasDel.Text = "Eliminar empresa";
            this.btn002EmpresasDel.UseVisualStyleBackColor = true;
            this.btn002EmpresasDel.Click += new System.EventHandler(this.btn002EmpresasDel_Click);
            // 
            // btn002EmpresasAdd
            // 
            this.btn002EmpresasAdd.Location = new System.Drawing.Point(25, 241);
            this.btn002EmpresasAdd.Name = "btn002EmpresasAdd";
            this.btn002EmpresasAdd.Size = new System.Drawing.Size(150, 23);
            this.btn002EmpresasAdd.TabIndex = 2;
            this.btn002EmpresasAdd.Text = "Agregar empresa";
            this.btn002EmpresasAdd.UseVisualStyleBackColor = true;
            this.btn002EmpresasAdd.Click += new System.EventHandler(this.btn002EmpresasAdd_Click);
            // 
            // grd002Empresas
            // 
            this.grd002Empresas.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.grd002Empresas.Location = new System.Drawing.Point(25, 84);
            this.grd002Empresas.Name = "grd002Empresas";
            this.grd002Empresas.RowHeadersWidth = 62;
            this.grd002Empresas.Size = new System.Drawing.Size(547, 128);
            this.grd002Empresas.TabIndex = 1;
            
            // 
            // pag01DirectorioEmpresas
            // 
            this.pag01DirectorioEmpresas.Controls.Add(this.groupBox2);
            this.pag01DirectorioEmpresas.Controls.Add(this.groupBox1);
            this.pag01DirectorioEmpresas.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pag01DirectorioEmpresas.Header = true;
            this.pag01DirectorioEmpresas.HeaderBackgroundColor = System.Drawing.Color.White;
            this.pag01DirectorioEmpresas.HeaderFont = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Bold);
            this.pag01DirectorioEmpresas.HeaderImage = ((System.Drawing.Image)(resources.GetObject("pag01DirectorioEmpresas.HeaderImage")));
            this.pag01DirectorioEmpresas.HeaderImageVisible = true;
            this.pag01DirectorioEmpresas.HeaderTitle = "Paso 1: Especificar los parámetros de conexión";
            this.pag01DirectorioEmpresas.Location = new System.Drawing.Point(1, 1);
            this.pag01DirectorioEmpresas.Margin = new System.Windows.Forms.Padding(3, 3, 3, 5);
            this.pag01DirectorioEmpresas.Name = "pag01DirectorioEmpresas";
            this.pag01DirectorioEmpresas.PreviousPage = 0;
            this.pag01DirectorioEmpresas.Size = new System.Drawing.Size(592, 304);
            this.pag01DirectorioEmpresas.SubTitle = "Especificar conexión a SQLServer y BriteVex COMERCIAL PREMIUM";
            this.pag01DirectorioEmpresas.SubTitleFont = new System.Drawing.Font("Tahoma", 7F);
            this.pag01DirectorioEmpresas.TabIndex = 1;
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.edt001CTIContrasena);
            this.groupBox2.Controls.Add(this.label6);
            this.groupBox2.Controls.Add(this.edt001CTIUser);
            this.groupBox2.Controls.Add(this.label5);
            this.groupBox2.Location = new System.Drawing.Point(352, 91);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(220, 173);
            this.groupBox2.TabIndex = 2;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Conexión COMERCIAL PREMIUM:";
            // 
            // edt001CTIContrasena
            // 
            this.edt001CTIContrasena.Location = new System.Drawing.Point(24, 91);
            this.edt001CTIContrasena.Name = "edt001CTIContrasena";
            this.edt001CTIContrasena.PasswordChar = '*';
            this.edt001CTIContrasena.Size = new System.Drawing.Size(171, 20);
            this.edt001CTIContrasena.TabIndex = 3;
            this.edt001CTIContrasena.MaxLength = 10;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(20, 75);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(97, 13);
            this.label6.TabIndex = 2;
            this.label6.Text = "Clave de acceso: *";
            // 
            // edt001CTIUser
            // 
            this.edt001CTIUser.Location = new System.Drawing.Point(23, 46);
            this.edt001CTIUser.Name = "edt001CTIUser";
            this.edt001CTIUser.Size = new System.Drawing.Size(173, 20);
            this.edt001CTIUser.TabIndex = 1;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(20, 29);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(104, 13);
            this.label5.TabIndex = 0;
            this.label5.Text = "Código del usuario: *";
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.edt001SQLPassword);
            this.groupBox1.Controls.Add(this.label4);
            this.groupBox1.Controls.Add(this.edt001SQLUser);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.cbx001SQLServer);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Location = new System.Drawing.Point(25, 91);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(306, 173);
            this.groupBox1.TabIndex = 1;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Conexión SQL Server:";
            // 
            // edt001SQLPassword
            // 
            this.edt001SQLPassword.Location = new System.Drawing.Point(18, 140);
            this.edt001SQLPassword.Name = "edt001SQLPassword";
            this.edt001SQLPassword.PasswordChar = '*';
            this.edt001SQLPassword.Size = new System.Drawing.Size(270, 20);
            this.edt001SQLPassword.TabIndex = 5;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(15, 124);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(71, 13);
            this.label4.TabIndex = 4;
            this.label4.Text = "Contraseña: *";
            // 
            // edt001SQLUser
            // 
            this.edt001SQLUser.Location = new System.Drawing.Point(18, 91);
            this.edt001SQLUser.Name = "edt001SQLUser";
            this.edt001SQLUser.Size = new System.Drawing.Size(270, 20);
            this.edt001SQLUser.TabIndex = 3;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(15, 75);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(53, 13);
            this.label3.TabIndex = 2;
            this.label3.Text = "Usuario: *";
            // 
            // cbx001SQLServer
            // 
            this.cbx001SQLServer.FormattingEnabled = true;
            this.cbx001SQLServer.Location = new System.Drawing.Point(18, 45);
            this.cbx001SQLServer.Name = "cbx001SQLServer";
            this.cbx001SQLServer.Size = new System.Drawing.Size(270, 21);
            this.cbx001SQLServer.TabIndex = 1;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(15, 29);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(134, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Servidor SQL e instancia: *";
            // 
            // pag04Resumen
            // 
            this.pag04Resumen.Controls.Add(this.lbl004TerminosCondiciones);
            this.pag04Resumen.Controls.Add(this.cbx004AceptaTerminos);
            this.pag04Resumen.Controls.Add(this.edt004Resumen);
            this.pag04Resumen.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pag04Resumen.Header = true;
            this.pag04Resumen.HeaderBackgroundColor = System.Drawing.Color.White;
            this.pag04Resumen.HeaderFont = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
            this.pag04Resumen.HeaderImage = ((System.Drawing.Image)(resources.GetObject("pag04Resumen.HeaderImage")));
            this.pag04Resumen.HeaderImageVisible = true;
            this.pag04Resumen.HeaderTitle = "Paso 4: Resumen de configuración.";
            this.pag04Resumen.Location = new System.Drawing.Point(1, 1);
            this.pag04Resumen.Name = "pag04Resumen";
            this.pag04Resumen.PreviousPage = 2;
            this.pag04Resumen.Size = new System.Drawing.Size(592, 304);
            this.pag04Resumen.SubTitle = "Revisar la configuración de Cobra Connect para su aplicación";
            this.pag04Resumen.SubTitleFont = new System.Drawing.Font("Tahoma", 8F);
            this.pag04Resumen.TabIndex = 4;
            // 
            // lbl004TerminosCondiciones
            // 
            this.lbl004TerminosCondiciones.AutoSize = true;
            this.lbl004TerminosCondiciones.Location = new System.Drawing.Point(94, 248);
            this.lbl004TerminosCondiciones.Name = "lbl004TerminosCondiciones";
            this.lbl004TerminosCondiciones.Size = new System.Drawing.Size(308, 13);
            this.lbl004TerminosCondiciones.TabIndex = 10;
            this.lbl004TerminosCondiciones.TabStop = true;
            this.lbl004TerminosCondiciones.Text = "Términos y condiciones del servicio BriteVex Cobra Connect.";
            this.lbl004TerminosCondiciones.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lbl004TerminosCondiciones_LinkClicked);
            // 
            // cbx004AceptaTerminos
            // 
            this.cbx004AceptaTerminos.AutoSize = true;
            this.cbx004AceptaTerminos.Location = new System.Drawing.Point(25, 247);
            this.cbx004AceptaTerminos.Name = "cbx004AceptaTerminos";
            this.cbx004AceptaTerminos.Size = new System.Drawing.Size(76, 17);
            this.cbx004AceptaTerminos.TabIndex = 5;
            this.cbx004AceptaTerminos.Text = "Acepto los";
            this.cbx004AceptaTerminos.UseVisualStyleBackColor = true;
            // 
            // edt004Resumen
            // 
            this.edt004Resumen.Location = new System.Drawing.Point(25, 91);
            this.edt004Resumen.Multiline = true;
            this.edt004Resumen.Name = "edt004Resumen";
            this.edt004Resumen.ReadOnly = true;
            this.edt004Resumen.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.edt004Resumen.Size = new System.Drawing.Size(547, 134);
            this.edt004Resumen.TabIndex = 1;
            this.edt004Resumen.TabStop = false;
            this.edt004Resumen.Text = "Este es el resumen de la configuración";
            // 
            // advancedWizardPage1
            // 
            this.advancedWizardPage1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.advancedWizardPage1.Header = true;
            this.advancedWizardPage1.HeaderBackgroundColor = System.Drawing.Color.White;
            this.advancedWizardPage1.HeaderFont = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
            this.advancedWizardPage1.HeaderImage = ((System.Drawing.Image)(resources.GetObject("advancedWizardPage1.HeaderImage")));
            this.advancedWizardPage1.HeaderImageVisible = true;
            this.advancedWizardPage1.HeaderTitle = "Welcome to Advanced Wizard";
            this.advancedWizardPage1.Location = new System.Drawing.Point(1, 1);
            this.advancedWizardPage1.Name = "advancedWizardPage1";
            this.advancedWizardPage1.PreviousPage = 0;
            this.advancedWizardPage1.Size = new System.Drawing.Size(592, 304);
            this.advancedWizardPage1.SubTitle = "Your page description goes here";
            this.advancedWizardPage1.SubTitleFont = new System.Drawing.Font("Tahoma", 8F);
            this.advancedWizardPage1.TabIndex = 5;
            // 
            // WeldevoWizardConfig
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(594, 332);
            this.ControlBox = false;
            this.Controls.Add(this.wizWeldevoSync);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "WeldevoWizardConfig";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "BriteVex Cobra Connect - BriteVex COMERCIAL PREMIUM";
            this.wizWeldevoSync.ResumeLayout(false);
            this.pag03TareaProgramada.ResumeLayout(false);
            this.pag03TareaProgramada.PerformLayout();
            this.pag02WeldevoLicence.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.grd002Empresas)).EndInit();
            this.pag01DirectorioEmpresas.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.pag04Resumen.ResumeLayout(false);
            this.pag04Resumen.PerformLayout();
            this.ResumeLayout(false);

        }
        #endregion
    }
}
