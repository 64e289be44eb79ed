using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using log4net;

namespace MelsaRio
{
    /// <summary>
    /// The XML and certificate helpers of FirmadorXml.
    /// </summary>
    static class SignXmlUtils
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(SignXmlUtils));

        /// <summary>
        /// compactar drops the whitespace that carries no meaning; otherwise it is kept as is.
        /// </summary>
        public static XmlDocument LoadXml(string docXml, bool compactar)
        {
            var xmlDoc = new XmlDocument();
            xmlDoc.PreserveWhitespace = !compactar;
            xmlDoc.LoadXml(docXml);
            return xmlDoc;
        }

        /// <summary>
        /// Of the current user's certificates with a private key, the one whose subject equals
        /// subject without regard to case, or the first one when no subject is given.
        /// </summary>
        public static X509Certificate2 BuscarCertificado(string subject)
        {
            Logger.DebugFormat("BuscarCertificado[INI] subject=[{0}]", subject);
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                foreach (var certificado in store.Certificates)
                {
                    if (certificado.HasPrivateKey && (string.IsNullOrWhiteSpace(subject)
                        || subject.Equals(certificado.Subject, StringComparison.OrdinalIgnoreCase)))
                    {
                        Logger.DebugFormat("BuscarCertificado[FIN] certificado={0}", certificado.Subject);
                        return certificado;
                    }
                }
            }
            finally
            {
                store.Close();
            }
            throw new LocalException(string.Format("No se encontró un certificado para firmar [{0}]", subject));
        }

        /// <summary>
        /// Without xmlRaiz, nodoBase alone; with it, every element of that name in nodoBase's
        /// subtree, nodoBase included. obligatorio makes an empty selection an error.
        /// </summary>
        public static XmlNodeList GetNodos(XmlElement nodoBase, string xmlRaiz, bool obligatorio = false)
        {
            var nodos = nodoBase.SelectNodes(string.IsNullOrWhiteSpace(xmlRaiz)
                ? "self::*" : "descendant-or-self::*[name()='" + xmlRaiz + "']");
            if (obligatorio && nodos.Count == 0)
            {
                throw new LocalException(string.Format("No se encontró el nodo [{0}] en el XML", xmlRaiz));
            }
            return nodos;
        }

        /// <summary>
        /// Removes the signatures directly under nodo.
        /// </summary>
        public static void NormalizeSignatures(XmlElement nodo)
        {
            foreach (var firma in nodo.ChildNodes.OfType<XmlElement>().Where(IsSignature).ToList())
            {
                nodo.RemoveChild(firma);
            }
        }

        private static bool IsSignature(XmlElement elemento)
        {
            return elemento.LocalName == "Signature" && elemento.NamespaceURI == SignedXml.XmlDsigNamespaceUrl;
        }

        /// <summary>
        /// Every signature below nodo, as a live list that shrinks as they are removed.
        /// </summary>
        public static XmlNodeList GetNodosSignature(XmlElement nodo)
        {
            return nodo.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
        }

        /// <summary>
        /// Null when the Signature cannot be loaded.
        /// </summary>
        public static SignedXml LoadSignedXml(XmlElement nodoSignature)
        {
            try
            {
                var signedXml = new SignedXml(nodoSignature.OwnerDocument);
                signedXml.LoadXml(nodoSignature);
                return signedXml;
            }
            catch (Exception e)
            {
                Logger.Error("LoadSignedXml[ERR] la firma no pudo ser cargada:", e);
                return null;
            }
        }

        /// <summary>
        /// The certificate of the KeyInfo's X509Data, or null.
        /// </summary>
        public static X509Certificate2 GetCertificado(SignedXml signedXml)
        {
            foreach (var clausula in signedXml.KeyInfo.OfType<KeyInfoX509Data>())
            {
                foreach (X509Certificate certificado in clausula.Certificates)
                {
                    return new X509Certificate2(certificado);
                }
            }
            return null;
        }

        public static string GetSubject(SignedXml signedXml)
        {
            var certificado = signedXml == null ? null : GetCertificado(signedXml);
            return certificado == null ? null : certificado.Subject;
        }
    }
}
