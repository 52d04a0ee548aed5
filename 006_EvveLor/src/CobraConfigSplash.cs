using System.Drawing;
using System.Windows.Forms;

namespace EvveLor
{
    /// <summary>
    /// Pantalla que se muestra mientras el asistente carga la configuración y busca los servidores SQL.
    /// </summary>
    public class CobraConfigSplash : Form
    {
        public CobraConfigSplash()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            BackColor = Color.White;
            Size = new Size(360, 120);
            Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Tahoma", 11F, FontStyle.Bold),
                Text = "BriteVex CobraSync\nCargando configuración..."
            });
        }
    }
}
