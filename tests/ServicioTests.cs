/*
 * Two test classes that send real requests to localhost:5001. ServicioTests builds the tray
 * application, which the first test shows to be answering right after construction. It reaches the
 * application's private menu items, About form and double-click handler through reflection, so
 * renaming those members breaks the tests. Each test shuts the application down so the port is
 * free for the next one. LocalWebServerTests starts a bare LocalWebServer per test and checks the
 * page served to GET, the CORS preflight, the origin check on POST, and the rejection of empty and
 * PDF bodies.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace MelsaRio.Tests
{
    /// <summary>
    /// The tray application and the local HTTP service, through real requests to localhost:5001.
    /// </summary>
    public class ServicioTests
    {
        private static object Miembro(AplicacionFEL app, string nombre)
        {
            // Reads a private instance field by name; an unknown name makes GetField return null,
            // and GetValue then throws NullReferenceException.
            return typeof(AplicacionFEL).GetField(nombre, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app);
        }

        private static void Clic(AplicacionFEL app, string menuItem)
        {
            ((ToolStripMenuItem)Miembro(app, menuItem)).PerformClick();
        }

        /// <summary>
        /// A refused connection comes out of .Result as an AggregateException that wraps an
        /// HttpRequestException; any other failure still propagates.
        /// </summary>
        private static bool Escucha()
        {
            try
            {
                Cliente.Enviar(HttpMethod.Post, "servicio=ping");
                return true;
            }
            catch (AggregateException e) when (e.InnerException is HttpRequestException)
            {
                return false;
            }
        }

        [Fact]
        public void InicioAtiendePingYShutdownLoDetiene()
        {
            // The constructor alone starts the service, so the ping right after it is answered.
            var app = new AplicacionFEL(new string[0]);
            var response = Cliente.Enviar(HttpMethod.Post, "servicio=ping");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The whole JSON body is compared, so its field order and spacing are part of what is
            // tested.
            Assert.Equal("{\"status\":\"success\",\"messages\":[\"Servicio en ejecución\"],\"data\":null}", response.Texto());

            app.Shutdown();
            // After Shutdown nothing answers on the port.
            Assert.False(Escucha());
        }

        [Fact]
        public void MenuDetieneIniciaYReiniciaElServicio()
        {
            var app = new AplicacionFEL(new string[0]);
            try
            {
                Clic(app, "StopMenuItem");
                Assert.False(Escucha());
                Clic(app, "StartMenuItem");
                Assert.True(Escucha());
                // Clicking Start while the service is already running still leaves it answering.
                Clic(app, "StartMenuItem");
                Assert.True(Escucha());
            }
            finally
            {
                app.Shutdown();
            }
        }

        [Fact]
        public void DobleClicMuestraVersionEInicio()
        {
            var app = new AplicacionFEL(new string[0]);
            try
            {
                var acercaDe = (FrmAcercaDe)Miembro(app, "FrmAcercaDe");
                string textos = null;
                // The labels are read once the dialog is on screen, and closing it there keeps the
                // test from waiting for anyone to press Aceptar.
                acercaDe.Shown += (s, e) =>
                {
                    textos = string.Join("|", acercaDe.Controls.Cast<Control>().Select(c => c.Text));
                    acercaDe.Close();
                };
                // The double-click handler is private, so it is called through reflection with a
                // null sender.
                typeof(AplicacionFEL).GetMethod("TrayIcon_DoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(app, new object[] { null, EventArgs.Empty });
                var version = typeof(AplicacionFEL).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
                // The "|" that Join puts after the version label shows that the label text ends
                // right after the version.
                Assert.Contains("Versión: " + version.InformationalVersion + "|", textos);
                // Only the date is compared, so the seconds of the start time do not matter.
                Assert.Contains("Iniciado: " + DateTime.Now.ToString("dd-MM-yyyy"), textos);
            }
            finally
            {
                app.Shutdown();
            }
        }
    }

    public class LocalWebServerTests : IDisposable
    {
        private readonly LocalWebServer _servidor = new LocalWebServer(new string[0]);

        public LocalWebServerTests()
        {
            _servidor.Iniciar();
        }

        public void Dispose()
        {
            _servidor.Detener();
        }

        [Fact]
        public void GetRespondeLaPagina()
        {
            var response = Cliente.Enviar(HttpMethod.Get);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The page is served as text/html with the text of the HtmlOk resource.
            Assert.Equal("text/html", response.Content.Headers.ContentType.MediaType);
            Assert.Equal(Properties.Resources.HtmlOk, response.Texto());
        }

        [Fact]
        public void PreflightSoloAutorizaOrigenesPermitidos()
        {
            // Cliente sends the allowed origin by default, and the preflight echoes it back.
            var permitido = Cliente.Enviar(HttpMethod.Options);
            Assert.Equal(Cliente.ORIGEN, permitido.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Contains("zFEL-Parametros", permitido.Headers.GetValues("Access-Control-Allow-Headers").Single());
            Assert.Equal("POST", permitido.Headers.GetValues("Access-Control-Allow-Methods").Single());

            // A longer host that only starts with the allowed domain is refused.
            var rechazado = Cliente.Enviar(HttpMethod.Options, origen: "https://garsaro.cl.otro.com");
            // A refused preflight still answers 200 but carries no Access-Control-Allow-Origin
            // header.
            Assert.Equal(HttpStatusCode.OK, rechazado.StatusCode);
            Assert.False(rechazado.Headers.Contains("Access-Control-Allow-Origin"));
        }

        /// <summary>
        /// With a null origin Cliente sends no Origin header, and the message then ends with an
        /// empty origin.
        /// </summary>
        [Theory]
        [InlineData(null, "Origen no autorizado: ")]
        [InlineData("http://otro.com", "Origen no fue autorizado: http://otro.com")]
        public void PostDeOrigenNoPermitidoEsRechazado(string origen, string mensaje)
        {
            var response = Cliente.Enviar(HttpMethod.Post, "servicio=ping", origen: origen);
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Equal("{\"status\":\"error\",\"messages\":[\"" + mensaje + "\"],\"data\":null}", response.Texto());
        }

        [Fact]
        public void PostSinBodyOConPdfEsRechazado()
        {
            // A POST with no content is refused before any signing starts.
            var sinBody = Cliente.Enviar(HttpMethod.Post, "servicio=firmar");
            Assert.Equal(HttpStatusCode.BadRequest, sinBody.StatusCode);
            Assert.Contains("Request no contiene Body", sinBody.Texto());

            // PDF content gets 400 with "No implementado".
            var pdf = Cliente.Enviar(HttpMethod.Post, "servicio=firmar", "%PDF", tipo: "application/pdf");
            Assert.Equal(HttpStatusCode.BadRequest, pdf.StatusCode);
            Assert.Contains("No implementado", pdf.Texto());
        }
    }
}
