/*
 * Modal dialog that adds one company to the companies configuration file. The company is picked
 * from the static table WeldevoWizardConfig.EmpresasPaq, and the dialog also collects its license,
 * the extra field to sync, the minimum balance, the certificate password, an optional minimum date
 * and a log flag. The constructor lays the controls out in a grid and binds the company list. The
 * Accept handler validates the input, refuses a company that is already configured, writes the
 * entry and closes with OK. Cancel closes without writing anything.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace EvveLor
{
    /// <summary>
    /// Agrega al archivo de configuración una de las empresas que el paso 1 leyó del servidor (WeldevoWizardConfig.EmpresasPaq),
    /// con su licencia de BriteVex Cobra y los datos de su sincronización.
    /// </summary>
    public class WeldevoAddEmpresa : Form
    {
        private ComboBox cbxEmpresa;
        private TextBox edtLicencia;
        private ComboBox cbxCampoHash;
        private NumericUpDown edtSaldoMinimo;
        private TextBox edtCertificado;
        private DateTimePicker dtpFechaMinima;
        private CheckBox chkLog;
        private Button btnAceptar;
        private Button btnCancelar;

        public WeldevoAddEmpresa()
        {
            Text = "Agregar empresa";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(460, 300);
            // emp_nom is displayed and emp_ide is the value. The Accept handler reads the whole
            // row through SelectedItem as a DataRowView, so EmpresasPaq must be a table with
            // emp_ide, emp_nom, emp_rfc and emp_ali columns; any other item type counts as no
            // selection.
            cbxEmpresa = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "emp_nom", ValueMember = "emp_ide" };
            edtLicencia = new TextBox();
            cbxCampoHash = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            cbxCampoHash.Items.AddRange(new object[] { "CTEXTOEXTRA1", "CTEXTOEXTRA2", "CTEXTOEXTRA3" });
            edtSaldoMinimo = new NumericUpDown { DecimalPlaces = 2, Maximum = 1000000 };
            edtCertificado = new TextBox { UseSystemPasswordChar = true };
            // The date is optional: while the box stays unchecked there is no minimum date, and it
            // is saved as an empty string.
            dtpFechaMinima = new DateTimePicker { Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false };
            chkLog = new CheckBox { Text = "Registrar detalle en el log" };
            var lCampos = new Control[] { cbxEmpresa, edtLicencia, cbxCampoHash, edtSaldoMinimo, edtCertificado, dtpFechaMinima, chkLog };
            var lEtiquetas = new[] { "Empresa", "Licencia BriteVex Cobra", "Campo extra para sincronizar", "Saldo mínimo de cobranza",
                "Contraseña del certificado", "Fecha mínima", "" };
            // Labels and fields pair up by index, so both arrays must keep the same length and
            // order. Each row sits 32 px below the one before, with the label 4 px lower than its
            // field so the text lines up. The log checkbox row has an empty label.
            for (int i = 0; i < lCampos.Length; i++)
            {
                Controls.Add(new Label { Text = lEtiquetas[i], Location = new Point(12, 16 + i * 32), AutoSize = true });
                lCampos[i].SetBounds(200, 12 + i * 32, 240, 24);
                Controls.Add(lCampos[i]);
            }
            btnAceptar = new Button { Text = "Aceptar", Location = new Point(264, 260) };
            // Only Cancel sets DialogResult on its button. Accept leaves it unset, so a failed
            // validation keeps the dialog open.
            btnCancelar = new Button { Text = "Cancelar", Location = new Point(356, 260), DialogResult = DialogResult.Cancel };
            btnAceptar.Click += btnAceptar_Click;
            Controls.AddRange(new Control[] { btnAceptar, btnCancelar });
            AcceptButton = btnAceptar;
            CancelButton = btnCancelar;
            cbxEmpresa.DataSource = WeldevoWizardConfig.EmpresasPaq;
            // Index 2 preselects CTEXTOEXTRA3 as the default sync field.
            cbxCampoHash.SelectedIndex = 2;
        }

        private void btnAceptar_Click(object sender, EventArgs e)
        {
            var lEmpresa = cbxEmpresa.SelectedItem as DataRowView;
            if (lEmpresa == null) { ShowError("Seleccione la empresa que desea sincronizar."); return; }
            if (string.IsNullOrWhiteSpace(edtLicencia.Text)) { ShowError("La licencia de BriteVex Cobra es obligatoria."); return; }
            if (string.IsNullOrWhiteSpace(edtCertificado.Text)) { ShowError("La contraseña del certificado de sello digital es obligatoria."); return; }
            // The numeric emp_ide is the key for the duplicate check and for the stored Id.
            int lId = Convert.ToInt32(lEmpresa["emp_ide"]);
            if (WeldevoEmpresasConfigFile.Content(lId)) { ShowError("La empresa ya está configurada para sincronizar."); return; }

            // Values from the row and the license are trimmed, but the certificate password is
            // stored exactly as typed. The date is stored as yyyy-MM-dd or as an empty string, and
            // the log flag as the text "true" or "false".
            WeldevoEmpresasConfigFile.AddEmpresa(new TEmpresaItemInfo
            {
                Id = lId,
                Rfc = lEmpresa["emp_rfc"].ToString().Trim(),
                RazonSocial = lEmpresa["emp_nom"].ToString().Trim(),
                Alias = lEmpresa["emp_ali"].ToString().Trim(),
                Licence = edtLicencia.Text.Trim(),
                CampoHashSync = cbxCampoHash.Text,
                SaldoMinimoCobranza = Convert.ToDouble(edtSaldoMinimo.Value),
                CertificadoPassword = edtCertificado.Text,
                FechaMinima = dtpFechaMinima.Checked ? dtpFechaMinima.Value.ToString("yyyy-MM-dd") : "",
                EnableLog = chkLog.Checked ? "true" : "false"
            });
            // OK is set only after AddEmpresa returns, so a caller of ShowDialog sees OK only when
            // the entry was written.
            DialogResult = DialogResult.OK;
            Close();
        }

        private void ShowError(string aMessage)
        {
            MessageBox.Show(aMessage, "Agregar empresa", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
