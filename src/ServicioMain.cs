/*
 * Configures log4net from the application config, then uses a named mutex so that only one
 * instance runs the Windows Forms application AplicacionFEL with the command-line arguments. A
 * second instance, or any startup exception, is logged and shown in a message box before the
 * process exits.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using log4net;

namespace MelsaRio
{
	static class ServicioMain
	{
		private static readonly ILog Logger = LogManager.GetLogger(typeof(ServicioMain));

		/// <summary>
		///  The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main(String[] args)
		{
			log4net.Config.XmlConfigurator.Configure();
			Logger.Info("Main[INI] iniciando la aplicación");
			try 
			{
				bool createdNew;
				// createdNew tells whether this process created the mutex; the using block keeps
				// it owned until Application.Run returns.
				using (Mutex mutex = new Mutex(true, "zFEL", out createdNew))
				{
					if (createdNew)
					{
						Logger.Debug("Main: no se detectó otra instanción en ejecución");
						Application.EnableVisualStyles();
						Application.SetCompatibleTextRenderingDefault(false);
						Application.Run(new AplicacionFEL(args));
					}
					else 
					{
						Logger.Error("Main[FIN] se detectó otra instancia en ejecución");
						MessageBox.Show("Ya existe una instancia en ejecución", "Error al Iniciar el Servicio");
						Application.Exit();
					}
				}
			}
			catch (Exception e)
			{
				Logger.Error("Main[ERR] al iniciar la aplicación", e);
				MessageBox.Show(e.Message, "Error al Iniciar el Servicio");
				Application.Exit();
			}
		}
	}
}
