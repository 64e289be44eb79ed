/*
 * Exercises the signing services end to end. Each test starts a LocalWebServer in its constructor,
 * posts XML with a parameters header through Cliente, and stops the server in Dispose. Helpers
 * send a request and assert its status, and count nodes by XPath using the XML-DSig and document
 * namespace prefixes. Signatures use the certificate BuscarCertificado(null) returns, the first
 * one with a private key in the current user's store, so one has to be installed there. The last
 * tests call FirmadorXml and Parametros directly, without HTTP.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Xml;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MelsaRio.Tests
{
    /// <summary>
    /// The XML services with the test certificate of the current user's store, through real
    /// requests to localhost:5001, then the rules they rest on.
    /// </summary>
    public class FirmadorTests : IDisposable
    {
        /// <summary>
        /// Two DTE elements, each with a Documento carrying an ID, under a SetDTE with ID "Set";
        /// ref-id points at these IDs.
        /// </summary>
        private const string DOCUMENTO = "<EnvioDTE xmlns=\"http://www.sii.cl/SiiDte\"><SetDTE ID=\"Set\">"
            + "<DTE><Documento ID=\"F1\">uno</Documento></DTE><DTE><Documento ID=\"F2\">dos</Documento></DTE></SetDTE></EnvioDTE>";

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own server on the fixed
        /// port.
        /// </summary>
        private readonly LocalWebServer _servidor = new LocalWebServer(new string[0]);

        public FirmadorTests()
        {
            _servidor.Iniciar();
        }

        public void Dispose()
        {
            _servidor.Detener();
        }

        private static string Servicio(string parametros, string xml, HttpStatusCode esperado = HttpStatusCode.OK)
        {
            var response = Cliente.Enviar(HttpMethod.Post, parametros, xml);
            var texto = response.Texto();
            // The response text is the failure message, so a failing assertion shows the service's
            // answer.
            Assert.True(esperado == response.StatusCode, texto);
            return texto;
        }

        /// <summary>
        /// The default XPath counts every XML-DSig Signature anywhere in the document.
        /// </summary>
        private static XmlNodeList Firmas(string xml, string xpath = "//ds:Signature")
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
            ns.AddNamespace("sii", "http://www.sii.cl/SiiDte");
            return doc.SelectNodes(xpath, ns);
        }

        /// <summary>
        /// The document with a signature under each DTE and a nested one under the root, which
        /// signs the DTE signatures too.
        /// </summary>
        private static string FirmadoEnDosNiveles()
        {
            // The inner call signs each of the two DTE elements and the outer one signs the root,
            // which leaves three signatures in all.
            return Servicio("servicio=firmar", Servicio("servicio=firmar|xml-raiz=DTE", DOCUMENTO));
        }

        [Fact]
        public void FirmarAgregaUnaFirmaRsaSha256BajoLaRaiz()
        {
            var firmado = Servicio("servicio=firmar", DOCUMENTO);
            Assert.Equal(1, Firmas(firmado, "/sii:EnvioDTE/ds:Signature").Count);
            Assert.Equal(1, Firmas(firmado, "//ds:SignatureMethod[@Algorithm='http://www.w3.org/2001/04/xmldsig-more#rsa-sha256']").Count);
            Assert.Equal(1, Firmas(firmado, "//ds:X509Certificate").Count);

            // Signing again replaces the signature at that level.
            Assert.Equal(1, Firmas(Servicio("servicio=firmar", firmado)).Count);
        }

        [Fact]
        public void FirmarSeleccionaLosNodosDeXmlRaizYFallaSinEllos()
        {
            // xml-raiz=DTE selects both DTE elements, so there are two signatures, and both
            // references point at #F1, including the one under the second DTE.
            var firmado = Servicio("servicio=firmar|xml-raiz=DTE|ref-id=F1", DOCUMENTO);
            Assert.Equal(2, Firmas(firmado, "//sii:DTE/ds:Signature").Count);
            Assert.Equal(2, Firmas(firmado, "//ds:Reference[@URI='#F1']").Count);

            // A name that matches no element gives 400 with that name in the message.
            var error = Servicio("servicio=firmar|xml-raiz=NADA", DOCUMENTO, HttpStatusCode.BadRequest);
            Assert.Contains("NADA", error);

            // A reference to an Id that is not in the document cannot be signed.
            Servicio("servicio=firmar|ref-id=NADA", DOCUMENTO, HttpStatusCode.BadRequest);
        }

        [Fact]
        public void FirmarAduAgregaUnaFirmaQueValida()
        {
            // firmar_adu puts one signature under the root whose reference points at the SetDTE's
            // ID.
            var firmado = Servicio("servicio=firmar_adu|ref-id=Set", DOCUMENTO);
            Assert.Equal(1, Firmas(firmado, "/sii:EnvioDTE/ds:Signature/ds:SignedInfo/ds:Reference[@URI='#Set']").Count);
            Assert.Contains("XML validado con éxito", Servicio("servicio=validar", firmado));
        }

        [Fact]
        public void ValidarAceptaLoFirmadoYRechazaLoCambiado()
        {
            var firmado = Servicio("servicio=firmar", DOCUMENTO);
            Assert.Contains("XML validado con éxito", Servicio("servicio=validar", firmado));

            // Changing the text of a signed Documento breaks its digest, so validar answers 400.
            var cambiado = firmado.Replace(">uno<", ">UNO<");
            Assert.Contains("XML no fue validado con éxito", Servicio("servicio=validar", cambiado, HttpStatusCode.BadRequest));
        }

        [Fact]
        public void FirmantesListaLosDelNivelOTodosConRecursivo()
        {
            var firmado = FirmadoEnDosNiveles();
            // "data" holds the signers; without recursivo only the root-level signature is listed.
            var firmantes = (JArray)JObject.Parse(Servicio("servicio=firmantes", firmado))["data"];
            Assert.Single(firmantes);
            Assert.Equal("EnvioDTE", (string)firmantes[0]["XmlNode"]);
            // The signer is recognised by comparing thumbprints with the store's first usable
            // certificate.
            Assert.Equal(SignXmlUtils.BuscarCertificado(null).Thumbprint, (string)firmantes[0]["Certificado"]["Thumbprint"]);

            var todos = (JArray)JObject.Parse(Servicio("servicio=firmantes|recursivo=true", firmado))["data"];
            // Recursive listing gives the root signature plus the two under the DTE elements.
            Assert.Equal(3, todos.Count);
        }

        [Fact]
        public void EliminarQuitaLasFirmasDelDocumento()
        {
            var documento = Servicio("servicio=eliminar|recursivo=true", FirmadoEnDosNiveles());
            Assert.Equal(0, Firmas(documento).Count);
            // Removing the signatures leaves the signed DTE elements in place.
            Assert.Equal(2, Firmas(documento, "//sii:DTE").Count);
        }

        /// <summary>
        /// Each row starts from three signatures, one at the root and two under DTE. Plain eliminar
        /// removes the root one, leaving 2. A subject that matches nothing removes none, leaving 3.
        /// xml-raiz=DTE with the signer removes the two DTE signatures, leaving 1. recursivo with
        /// the signer removes all of them, leaving 0.
        /// </summary>
        [Theory]
        [InlineData("servicio=eliminar", 2)]
        [InlineData("servicio=eliminar|recursivo=true|subject=CN=Otro", 3)]
        [InlineData("servicio=eliminar|xml-raiz=DTE|subject=CN=Otro", 3)]
        [InlineData("servicio=eliminar|xml-raiz=DTE|subject={0}", 1)]
        [InlineData("servicio=eliminar|recursivo=true|subject={0}", 0)]
        public void EliminarSeAcotaPorRecursivoYSubject(string parametros, int quedan)
        {
            // Lowercased, so the rows that remove signatures show that the subject is compared
            // without regard to case.
            var subject = SignXmlUtils.BuscarCertificado(null).Subject.ToLower();
            // Only the last two rows contain {0}; Format leaves the other strings unchanged.
            var documento = new FirmadorXml().EliminarFirmas(FirmadoEnDosNiveles(), Parametros.Of(string.Format(parametros, subject)));
            Assert.Equal(quedan, Firmas(documento).Count);
        }

        [Fact]
        public void ParametrosOfLeeElHeader()
        {
            // With no header the parameters default to FIRMAR, with compactar and unica both on.
            var sinHeader = Parametros.Of((string)null);
            Assert.Equal(ServicioParm.FIRMAR, sinHeader.Servicio);
            Assert.True(sinHeader.Compactar && sinHeader.Unica);
            Assert.Equal(ServicioParm.FIRMAR_ADU, Parametros.OfAdu((string)null).Servicio);

            // Names and values are trimmed and matched without regard to case, the last ref-id
            // wins, and "compactar=no" and the empty "unica=" leave both defaults true.
            var leidos = Parametros.Of(" Servicio = FIRMAR_ADU |accion=reemplazar|xml-raiz= DTE |compactar=no|unica=|ref-id=F1|ref-id=F2");
            Assert.Equal(ServicioParm.FIRMAR_ADU, leidos.Servicio);
            Assert.Equal(AccionParm.REEMPLAZAR, leidos.Accion);
            Assert.Equal("DTE", leidos.XmlRaiz);
            Assert.Equal("F2", leidos.RefId);
            // Values that are not read keep the service's defaults.
            Assert.True(leidos.Compactar && leidos.Unica);

            // An unknown service name or a header without servicio both give PING.
            Assert.Equal(ServicioParm.PING, Parametros.Of("servicio=otro").Servicio);
            Assert.Equal(ServicioParm.PING, Parametros.Of("subject=CN=X").Servicio);
        }
    }
}
