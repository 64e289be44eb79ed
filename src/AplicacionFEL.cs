/*
 * Runs the program as a tray-only application context. The constructor builds the tray icon and
 * its three-item menu, creates the local web server from the command-line arguments, starts it and
 * shows a balloon. The menu handlers start, restart or stop that server and report the result in a
 * balloon. Exiting asks for confirmation, then stops the server and ends the message loop.
 */
using log4net;
using System;
using System.Drawing;
using System.Windows.Forms;
using MelsaRio.Properties;

namespace MelsaRio
{
    class AplicacionFEL : ApplicationContext
    {
        private NotifyIcon TrayIcon;
        private ContextMenuStrip TrayIconContextMenu;
        private ToolStripMenuItem StartMenuItem;
        private ToolStripMenuItem StopMenuItem;
        private ToolStripMenuItem ExitMenuItem;
        private FrmAcercaDe FrmAcercaDe;

        private LocalWebServer WebServer;
        private static readonly ILog Logger = LogManager.GetLogger(typeof(AplicacionFEL));
        /// <summary>
        /// Set once when the components are built. A restart from the menu does not reset it, so
        /// the about form shows when the application started, not when the server last started.
        /// </summary>
        private DateTime _FechaHoraInicio;

        /// <summary>
        /// Display time passed to ShowBalloonTip: 3 * 1000 = 3000 milliseconds.
        /// </summary>
        private const int BALLOON_TIP_MS = 3 * 1000;


        public AplicacionFEL(string[] args)
        {
            // Must run before Iniciar, because InitializeComponent is what creates WebServer; the
            // command-line args become the server's origin list.
            InitializeComponent(args);
            WebServer.Iniciar();

            OnIniciar();
        }

        private void InitializeComponent(string[] rgxOrigins)
        {
            StartMenuItem = new ToolStripMenuItem();
            StartMenuItem.Name = "StartMenuItem";
            StartMenuItem.Text = "Iniciar Servicio";
            StartMenuItem.Click += new EventHandler(StartMenuItem_Click);

            StopMenuItem = new ToolStripMenuItem();
            StopMenuItem.Name = "StopMenuItem";
            StopMenuItem.Text = "Detener Servicio";
            StopMenuItem.Click += new EventHandler(StopMenuItem_Click);

            ExitMenuItem = new ToolStripMenuItem();
            ExitMenuItem.Name = "ExitMenuItem";
            ExitMenuItem.Text = "Salir de la aplicación";
            ExitMenuItem.Click += new EventHandler(ExitMenuItem_Click);

            TrayIconContextMenu = new ContextMenuStrip();
            TrayIconContextMenu.SuspendLayout();
            TrayIconContextMenu.Items.AddRange(new ToolStripItem[] {
                StartMenuItem, 
                StopMenuItem, 
                ExitMenuItem});
            TrayIconContextMenu.Name = "TrayIconContextMenu";
            TrayIconContextMenu.Size = new Size(150, 70);
            TrayIconContextMenu.ResumeLayout(false);
            TrayIcon = new NotifyIcon();
            TrayIcon.ContextMenuStrip = TrayIconContextMenu;
            TrayIcon.Text = "GARSARO S.A. - Firmador Electrónico";
            TrayIcon.BalloonTipTitle = TrayIcon.Text;
            TrayIcon.Icon = Resources.TrayIcon;
            TrayIcon.Visible = true;
            TrayIcon.DoubleClick += new EventHandler(TrayIcon_DoubleClick);
            FrmAcercaDe = new FrmAcercaDe();

            WebServer = new LocalWebServer(rgxOrigins);
            _FechaHoraInicio = DateTime.Now;
        }

        private void ShowBalloonTip(string text)
        {
            TrayIcon.BalloonTipText = text;
            TrayIcon.ShowBalloonTip(BALLOON_TIP_MS);
        }

        private void OnIniciar()
        {
            ShowBalloonTip("Servicio Iniciado");
        }

        private void OnDetener()
        {
            ShowBalloonTip("Servicio Detenido");
        }

        void TrayIcon_DoubleClick(object sender, EventArgs e)
        {
            // The form opens modally, and only when it is not already visible; the version and
            // start time are filled in again on every opening.
            if (!FrmAcercaDe.Visible)
            {
                FrmAcercaDe.SetLabels(Application.ProductVersion, _FechaHoraInicio);
                FrmAcercaDe.ShowDialog();
            }
        }

        void StartMenuItem_Click(object sender, EventArgs e)
        {
            Logger.Info("StartMenuItem_Click[INI]");

            // A running server is stopped before it is started again, so this menu item doubles as
            // a restart.
            if (WebServer.IsIniciado)
            {
                WebServer.Detener();
                WebServer.Iniciar();
            }
            else
            {
                WebServer.Iniciar();
            }

            Logger.Info("StartMenuItem_Click[FIN]");
            OnIniciar();
        }

        void StopMenuItem_Click(object sender, EventArgs e)
        {
            Logger.Info("StopMenuItem_Click[INI]");
            WebServer.Detener();
            Logger.Info("StopMenuItem_Click[FIN]");
            OnDetener();


        }

        public void Shutdown()
        {
            Logger.Info("Shutdown[INI]");
            WebServer.Detener();
            // The icon is hidden before Application.Exit so that it is removed from the tray as
            // the loop ends.
            TrayIcon.Visible = false;
            Logger.Info("Shutdown[FIN]");
            Application.Exit();
        }

        void ExitMenuItem_Click(object sender, EventArgs e)
        {
            // Button2 makes No the default answer, so pressing Enter does not close the
            // application.
            if (MessageBox.Show("¿Desea terminar la ejecución del Firmador de Documentos?", "Confirmación",
                MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            {
                Logger.Info("ExitMenuItem_Click: saliendo de la aplicación");
                Shutdown();
            }
        }


    }
}
