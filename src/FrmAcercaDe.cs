using System;
using System.Windows.Forms;

namespace MelsaRio
{
    /// <summary>
    /// The About dialog: the version of the signer and when its service started.
    /// </summary>
    public partial class FrmAcercaDe : Form
    {
        public FrmAcercaDe()
        {
            InitializeComponent();
        }

        public void SetLabels(string version, DateTime inicio)
        {
            lblVersion.Text = "Versión: " + version;
            lblInicio.Text = "Iniciado: " + inicio.ToString("dd-MM-yyyy HH:mm:ss");
        }
    }
}
