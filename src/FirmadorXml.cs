/*
 * Signs, validates, lists and removes enveloped XML digital signatures inside chosen elements of
 * an XML document, using a certificate found through SignXmlUtils. Each public method takes the
 * document as a string plus Parametros, falling back to a default Parametros for its service when
 * null. It loads the XML, selects the target elements with the XmlRaiz setting and works on each
 * in turn; signing and removal return the changed document as a string. Signing shares one
 * Reference and one KeyInfo across all selected elements. Signers come back as FirmanteXml objects
 * whose ToString gives compact JSON through the two converters.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography;

using log4net;

using Newtonsoft.Json;


namespace MelsaRio
{
    /// <summary>
    /// Writes a certificate as a JSON object of four strings (Subject, Issuer, SerialNumber,
    /// Thumbprint) so that FirmanteXml serializes without the certificate's raw data; reading back
    /// throws NotSupportedException.
    /// </summary>
    class X509Certificate2Converter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(X509Certificate2);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var c = (X509Certificate2)value;

            // A null certificate is written as JSON null instead of an object.
            if (c == null)
            {
                writer.WriteNull();
                return;
            }

            writer.WriteStartObject();
            writer.WritePropertyName("Subject");
            writer.WriteValue(c.Subject);
            writer.WritePropertyName("Issuer");
            writer.WriteValue(c.Issuer);
            writer.WritePropertyName("SerialNumber");
            writer.WriteValue(c.SerialNumber);
            writer.WritePropertyName("Thumbprint");
            writer.WriteValue(c.Thumbprint);
            writer.WriteEndObject();
        }
    }

    /// <summary>
    /// Writes an XML node only as its name string, e.g. an element &lt;Documento&gt; becomes
    /// "Documento"; reading back is not supported.
    /// </summary>
    class XmlNodeConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(XmlNode);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var c = (XmlNode)value;

            if (c == null)
            {
                writer.WriteNull();
                return;
            }

            writer.WriteValue(c.Name);
        }
    }

    /// <summary>
    /// Describes one signature found in a document: its certificate, the element that carries it
    /// and the loaded SignedXml.
    /// </summary>
    public class FirmanteXml
    {
        [JsonConverter(typeof(X509Certificate2Converter))]
        public X509Certificate2 Certificado { get; set; }

        /// <summary>
        /// Kept out of the JSON, so the serialized form holds only the certificate summary, the
        /// element name and the subject.
        /// </summary>
        [JsonIgnore]
        public SignedXml SignedXml;

        [JsonConverter(typeof(XmlNodeConverter))]
        public XmlNode XmlNode { get; set; }

        /// <summary>
        /// Read-only and null when there is no certificate; Json.NET still writes it as its own
        /// property in ToString's output.
        /// </summary>
        public string Subject
        {
            get
            {
                if (Certificado != null)
                {
                    return Certificado.Subject;
                }
                return null;
            }
        }

        /// <summary>
        /// Compact single-line JSON, which is the form printed whenever a firmante is logged.
        /// </summary>
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.None);
        }
    }
    class FirmadorXml : IFirmador<string, FirmanteXml>
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(FirmadorXml));



        /// <summary>
        /// Signs one element and appends the Signature as its last child. A CryptographicException
        /// reaches Firmar, which logs it and turns it into a LocalException for the caller.
        /// </summary>
        private static void FirmarNodo(XmlElement nodo, Parametros parametros, Reference reference, KeyInfo keyInfo, X509Certificate2 cert)
        {
            Logger.DebugFormat("FirmarNodo[INI] iniciando la firma del nodo={0}", nodo.Name);
            SignedXml signedXml = new SignedXml(nodo);
            // 1) asociar la clave privada
            signedXml.SigningKey = cert.PrivateKey;

            // 2) establecer la referencia para una firma enveloped
            signedXml.AddReference(reference);

            // 3) asociar la informacion de la clave publica
            signedXml.KeyInfo = keyInfo;

            // RSA with SHA-256 for the SignatureValue, which requires an RSA SigningKey. Key,
            // reference, key info and method must all be set before ComputeSignature uses them to
            // build SignedInfo.
            signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";

            // 4) calcular la firma
            signedXml.ComputeSignature();
            Logger.DebugFormat("FirmarNodo: después de calcular la firma para el nodo={0}", nodo.Name);

            // 5) agregar la firma al nodo
            XmlElement xmlDigitalSignature = signedXml.GetXml();
            // The Reference's enveloped-signature transform keeps the new Signature out of its
            // own digest, so a later validation does not see it.
            nodo.AppendChild(xmlDigitalSignature);
            Logger.DebugFormat("FirmarNodo[FIN] después de agregar la firma={0}", xmlDigitalSignature);

        }

        /// <summary>
        /// Same steps as FirmarNodo. A CryptographicException reaches Firmar_adu, which turns it
        /// into a LocalException for the caller.
        /// </summary>
        private static void FirmarNodoAdu(XmlElement nodo, Parametros parametros, Reference reference, KeyInfo keyInfo, X509Certificate2 cert)
        {
            Logger.DebugFormat("FirmarNodo[INI] iniciando la firma del nodo={0}", nodo.Name);
        
                SignedXml signedXml = new SignedXml(nodo);
                // 1) asociar la clave privada
                signedXml.SigningKey = cert.PrivateKey;

                // 2) establecer la referencia para una firma enveloped
                signedXml.AddReference(reference);

                // 3) asociar la informacion de la clave publica
                signedXml.KeyInfo = keyInfo;

                // All four settings must be in place before ComputeSignature, exactly as in
                // FirmarNodo; GetXml only gives the finished Signature after that call.
                signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";

                // 4) calcular la firma
                signedXml.ComputeSignature();
                Logger.DebugFormat("FirmarNodo: después de calcular la firma para el nodo={0}", nodo.Name);

                // 5) agregar la firma al nodo
                XmlElement xmlDigitalSignature = signedXml.GetXml();
                // Appended as the element's last child, after any signatures that are already
                // there.
                nodo.AppendChild(xmlDigitalSignature);
                Logger.DebugFormat("FirmarNodo[FIN] después de agregar la firma={0}", xmlDigitalSignature);
            

        }

        /// <summary>
        /// Applies the single-signer rule when parametros.Unica is set. It looks only at Signature
        /// elements that are direct children of nodo and load as SignedXml. It throws
        /// LocalException when any of them has a certificate subject equal to this certificate's,
        /// ignoring case, and returns quietly when Unica is false or no such signer exists.
        /// </summary>
        private void CheckFirmaUnica(XmlElement nodo, X509Certificate2 certificado, Parametros parametros)
        {
            //Si no se considera unica la firma se retorna
            if (!parametros.Unica)
            {
                return;
            }
            Logger.DebugFormat("CheckFirmaUnica[INI] nodo={0} certificado={1}", nodo.Name, certificado);
            // This is a non-recursive search filtered by this certificate's subject, so only
            // direct-child signatures by the same subject come back.
            var firmantes = GetFirmantes(nodo, null, false, certificado.Subject);

            if (firmantes.Count == 0)
            {
                Logger.DebugFormat("CheckFirmaUnica[FIN] no se encontró certificado en el XML - certificado={0}", certificado);
                return;
            }

            foreach (var f in firmantes)
            {
                Logger.DebugFormat("CheckFirmaUnica: revisando si el certificado del firmante es igual al certificado informado - firmante={0}", f);

                if (string.Equals(f.Certificado.Thumbprint, certificado.Thumbprint))
                {
                    break;
                }
            }
            Logger.DebugFormat("CheckFirmaUnica[FIN] certificado ya está aplicado en el XML - certificado={0}", certificado);
            // Reached whenever at least one same-subject signer was found; the message names the
            // subject inside brackets.
            throw new LocalException(string.Format("Documento ya está firmado por [{0}]", certificado.Subject));
        }

        /// <summary>
        /// Signs every element selected by XmlRaiz, changing xmlDoc in place; the caller serializes
        /// it afterwards. Only CryptographicException is turned into LocalException. Other
        /// exceptions pass through unchanged, such as a failed cast when the private key is not
        /// RSA.
        /// </summary>
        private void Firmar(XmlDocument xmlDoc, Parametros parametros, X509Certificate2 cert)
        {
            Logger.DebugFormat("FirmarXml[INI] xmlDoc={0} parametros={1} cert={2}", xmlDoc, parametros, cert);
            try
            {
                // 0) seleccionar el o los nodos del XML que contendran la firma
                XmlNodeList nodos = SignXmlUtils.GetNodos(xmlDoc.DocumentElement, parametros.XmlRaiz, true);
                Logger.DebugFormat("FirmarXml: después de seleccionar los nodos={0}", nodos.Count);

                // 1)b  reference son los datos que contendran la firma digital
                Reference reference = new Reference();
                // A blank RefId gives an empty Uri. Otherwise the Uri points at the element whose
                // Id is that value, e.g. RefId "DatosEmision" gives "#DatosEmision".
                reference.Uri = string.IsNullOrWhiteSpace(parametros.RefId) ? "" : "#" + parametros.RefId;
                // The enveloped-signature transform leaves the Signature out of its own digest,
                // for it is appended inside the content it signs.
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                Logger.DebugFormat("FirmarXml: después de crear el reference={0}", reference);

                // 2) keyInfo contiene los datos numericos de la firma
                KeyInfo keyInfo = new KeyInfo();
                // RSAKeyValue publishes the public part of the key and KeyInfoX509Data embeds the
                // certificate, so a verifier can check the signature from the Signature element
                // alone.
                keyInfo.AddClause(new RSAKeyValue((RSA)cert.PrivateKey));
                keyInfo.AddClause(new KeyInfoX509Data(cert));
                Logger.DebugFormat("FirmarXml: después de crear el keyInfo={0}", keyInfo.GetXml().OuterXml);

                // The same Reference and KeyInfo objects are added to the new SignedXml of every
                // element.
                foreach (XmlElement nodo in nodos)
                {
                        Logger.DebugFormat("XmlElement: nodo={0}", nodo.OuterXml);

                    // verificar si el parametro accion indica eliminar firmas, en cuyo caso, eliminar
                    if (parametros.Accion == AccionParm.REEMPLAZAR)
                    {
                        // On replace, direct-child signatures are removed first: all of them when
                        // parametros.Subject is blank, otherwise those by that subject or those
                        // that fail to load. The single-signer check is skipped on this path.
                        EliminarFirmas(nodo, false, parametros.Subject);
                        Logger.DebugFormat("FirmarXml: después de eliminar las firmas nodo={0}", nodo.OuterXml);
                    }
                    else {
                        // Normalizar las firmas del XML, antes de agregar una nueva,
                        // esto elimina las firmas anteriores. Método que deberá estar activo en ambiente de producción
                        SignXmlUtils.NormalizeSignatures(nodo);

                        // Runs after normalization, so it sees only the signatures that
                        // normalization left in place.
                        CheckFirmaUnica(nodo, cert, parametros);
                    }

                    // Each selected element gets its own Signature, so a document with three
                    // selected elements ends up with three new signatures.
                    FirmarNodo(nodo,  parametros, reference, keyInfo, cert);
                }
            }
            catch (CryptographicException cex) {
                Logger.Error("FirmarXml[ERR] durante el proceso de firma:", cex);
                // Only the message is carried over; the original exception is logged above and not
                // chained.
                throw new LocalException(cex.Message);
            }
            Logger.DebugFormat("FirmarXml[FIN] xmlDoc={0} parametros={1} subject=[{2}]", xmlDoc, parametros, cert.Subject);
        }

        /// <summary>
        /// Same flow as Firmar, except that replacing goes through EliminarFirmasAdu and signing
        /// through FirmarNodoAdu, and the key info is logged as an object rather than as XML.
        /// </summary>
        private void Firmar_adu(XmlDocument xmlDoc, Parametros parametros, X509Certificate2 cert)
        {
            Logger.DebugFormat("FirmarXml[INI] xmlDoc={0} parametros={1} cert={2}", xmlDoc, parametros, cert);
            try
            {
                // 0) seleccionar el o los nodos del XML que contendran la firma
                XmlNodeList nodos = SignXmlUtils.GetNodos(xmlDoc.DocumentElement, parametros.XmlRaiz, true);
                Logger.DebugFormat("FirmarXml: después de seleccionar los nodos={0}", nodos.Count);

                // 1)b  reference son los datos que contendran la firma digital
                Reference reference = new Reference();
                // Same Uri rule as in Firmar: a blank RefId gives "", otherwise "#" plus the id.
                reference.Uri = string.IsNullOrWhiteSpace(parametros.RefId) ? "" : "#" + parametros.RefId;
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                Logger.DebugFormat("FirmarXml: después de crear el reference={0}", reference);

                // 2) keyInfo contiene los datos numericos de la firma
                KeyInfo keyInfo = new KeyInfo();
                keyInfo.AddClause(new RSAKeyValue((RSA)cert.PrivateKey));
                keyInfo.AddClause(new KeyInfoX509Data(cert));
                Logger.DebugFormat("FirmarXml: después de crear el keyInfo={0}", keyInfo);

                foreach (XmlElement nodo in nodos)
                {
                    // verificar si el parametro accion indica eliminar firmas, en cuyo caso, eliminar
                    if (parametros.Accion == AccionParm.REEMPLAZAR)
                    {
                        EliminarFirmasAdu(nodo, false, parametros.Subject);
                        Logger.DebugFormat("FirmarXml: después de eliminar las firmas nodo={0}", nodo);
                    }
                    else
                    {
                        // Normalizar las firmas del XML, antes de agregar una nueva,
                        // esto elimina las firmas anteriores. Método que deberá estar activo en ambiente de producción
                        SignXmlUtils.NormalizeSignatures(nodo);

                        // As in Firmar, the single-signer check runs only on the normalizing path,
                        // not on replace.
                        CheckFirmaUnica(nodo, cert, parametros);
                    }

                    FirmarNodoAdu(nodo, parametros, reference, keyInfo, cert);
                }
            }
            catch (CryptographicException cex)
            {
                Logger.Error("FirmarXml[ERR] durante el proceso de firma:", cex);
                throw new LocalException(cex.Message);
            }
            Logger.DebugFormat("FirmarXml[FIN] xmlDoc={0} parametros={1} subject=[{2}]", xmlDoc, parametros, cert.Subject);
        }

        /// <summary>
        /// Public entry for signing. A null parametros defaults to the FIRMAR service settings, and
        /// Compactar is passed to the loader. A subject goes to the certificate search only for the
        /// CON_HUELLA_DIGITAL action; any other action passes null.
        /// </summary>
        public string Firmar(string docXml, Parametros parametros)
        {
            if (parametros == null)
            {
                parametros = Parametros.Of(ServicioParm.FIRMAR);
            }

            XmlDocument xmlDoc = SignXmlUtils.LoadXml(docXml, parametros.Compactar);

            X509Certificate2 certificado = SignXmlUtils.BuscarCertificado(parametros.Accion == AccionParm.CON_HUELLA_DIGITAL ? parametros.Subject : null);

            Firmar(xmlDoc, parametros, certificado);

            // The private Firmar changed the document in place, so its InnerXml already carries
            // the new signatures.
            return xmlDoc.InnerXml;
        }

        /// <summary>
        /// Same as the public Firmar, but it defaults to the FIRMAR_ADU settings and signs through
        /// Firmar_adu.
        /// </summary>
        public string Firmar_adu(string docXml, Parametros parametros)
        {
            if (parametros == null)
            {
                parametros = Parametros.Of(ServicioParm.FIRMAR_ADU);
            }

            XmlDocument xmlDoc = SignXmlUtils.LoadXml(docXml, parametros.Compactar);

            X509Certificate2 certificado = SignXmlUtils.BuscarCertificado(parametros.Accion == AccionParm.CON_HUELLA_DIGITAL ? parametros.Subject : null);

            Firmar_adu(xmlDoc, parametros, certificado);

            return xmlDoc.InnerXml;
        }

        /// <summary>
        /// Returns false on the first Signature that fails to load as SignedXml or whose
        /// CheckSignature fails. Otherwise it returns true, including when no selected element
        /// holds any signature. CheckSignature is called without a key, so each signature is
        /// checked with the key in its own KeyInfo.
        /// </summary>
        public bool ValidarFirmas(string docXml, Parametros parametros)
        {
            Logger.DebugFormat("ValidarFirmas[INI] parametros={0}", parametros);
            if (parametros == null)
            {
                parametros = Parametros.Of(ServicioParm.VALIDAR);
            }

            XmlDocument xmlDoc = SignXmlUtils.LoadXml(docXml, parametros.Compactar);
            XmlElement nodoBase = xmlDoc.DocumentElement;
            XmlNodeList nodos = SignXmlUtils.GetNodos(nodoBase, parametros.XmlRaiz, true);

            foreach (XmlElement nodo in nodos)
            {
                foreach (XmlElement nodoSignature in SignXmlUtils.GetNodosSignature(nodo))
                {
                    // Without Recursivo, only signatures that are direct children of the selected
                    // element are checked; deeper ones are skipped.
                    if (parametros.Recursivo || nodo.Equals(nodoSignature.ParentNode))
                    {
                        SignedXml signedXml = SignXmlUtils.LoadSignedXml(nodoSignature);

                        if (signedXml == null || !signedXml.CheckSignature())
                        {
                            Logger.Debug("ValidarFirmas[FIN] firmas no son válidas respecto al xml");
                            return false;
                        }
                    }
                }
            }
            Logger.DebugFormat("ValidarFirmas[FIN] firmas validades exitosamente");
            return true;
        }

        /// <summary>
        /// Removes Signature elements under nodo and returns detached copies of them, in removal
        /// order. There are four cases: recursive or not, with or without a subject. A subject
        /// matches only as a whole string, ignoring case. Signatures that cannot be loaded as
        /// SignedXml are removed along with the matching ones.
        /// </summary>
        private static List<XmlNode> EliminarFirmas(XmlElement nodo, bool recursivo = false, string subjectSign = null)
        {
            Logger.DebugFormat("EliminarFirmasXML[INI] nodo={0} recursivo={1} subject=[{2}]", nodo.Name, recursivo, subjectSign);
            List<XmlNode> firmasEliminadas = new List<XmlNode>();
            XmlNodeList nodosSignature = SignXmlUtils.GetNodosSignature(nodo);
            Logger.DebugFormat("EliminarFirmasXML: se encontraron {0} nodos Signature", nodosSignature.Count);

            // With no Signature elements there is nothing to remove, so the empty list is returned
            // at once.
            if (nodosSignature.Count == 0)
            {
                Logger.DebugFormat("EliminarFirmasXML[FIN] no existen nodos Signature"); 
                return firmasEliminadas;
            }

            List<XmlElement> nodosParaEliminar;
            if (recursivo)
            {
                // caso recursivo y subject nulo, se eliminan todos los nodos
                if (string.IsNullOrWhiteSpace(subjectSign))
                {
                    Logger.DebugFormat("EliminarFirmasXML: inicio eliminación recusiva de todos los nodos"); 
                    // Always takes index 0 and relies on nodosSignature reflecting each removal,
                    // so Count falls by one per pass; with three signatures the loop runs three
                    // times.
                    while (nodosSignature.Count > 0)
                    {
                        // Cloned before removal, so the returned copy keeps the full Signature.
                        firmasEliminadas.Add(nodosSignature[0].Clone());
                        nodosSignature[0].ParentNode.RemoveChild(nodosSignature[0]);
                    }
                    Logger.DebugFormat("EliminarFirmasXML[FIN] se eliminaron {0} nodos recursivamente", firmasEliminadas.Count);
                    return firmasEliminadas;
                }

                //caso recursivo y subject no nulo, se eliminan los nodos cuyos certificados contienen el subject informado
                Logger.DebugFormat("EliminarFirmasXML: inicio eliminación recursiva de los nodos con subject=[{0}]", subjectSign); 
                // Matches are gathered first and removed in a second loop, so nodosSignature does
                // not change while it is being enumerated.
                var nodosAEliminar = new List<XmlNode>();
                foreach (XmlElement nodoSignature in nodosSignature)
                {
                    SignedXml signedXml = SignXmlUtils.LoadSignedXml(nodoSignature);
                    String subjectFirmante = SignXmlUtils.GetSubject(signedXml);
                    // A subject matches only when equal as a whole, e.g. "cn=a" matches "CN=A" but
                    // not "CN=A, O=B"; signatures that do not load are removed as well.
                    if (signedXml == null || subjectSign.Equals(subjectFirmante, StringComparison.OrdinalIgnoreCase))
                    {
                        nodosAEliminar.Add(nodoSignature);
                    }
                }

                foreach (XmlNode nodoAEliminar in nodosAEliminar)
                {
                    firmasEliminadas.Add(nodoAEliminar.Clone());
                    // Removed from its own parent, which in this recursive case may be any
                    // descendant of nodo.
                    nodoAEliminar.ParentNode.RemoveChild(nodoAEliminar);
                }

                Logger.DebugFormat("EliminarFirmasXML[FIN] se eliminaron {0} recursivamente los nodos con subject=[{1}]", firmasEliminadas.Count, subjectSign); 
                return firmasEliminadas;
            }

            //caso no recursivo, se eliminan sólo los nodos que son "hijos" del nodo
            nodosParaEliminar = new List<XmlElement>();
            foreach (XmlElement nodoSignature in nodosSignature)
            {
                // XmlNode does not override Equals, so this is reference identity: only signatures
                // placed directly inside nodo are kept.
                if (nodoSignature.ParentNode.Equals(nodo))
                {
                    nodosParaEliminar.Add(nodoSignature);
                }
            }

            //caso no recursivo y con subjectSign nulo
            if (string.IsNullOrWhiteSpace(subjectSign))
            {
                Logger.DebugFormat("EliminarFirmasXML: inicio eliminación no recursiva de todos los nodos del nivel [cantidad={0}]", nodosParaEliminar.Count);
                // The loop walks the separate list, not nodosSignature, so removing from the
                // document does not disturb it.
                foreach (XmlElement nodoParaEliminar in nodosParaEliminar)
                {
                    firmasEliminadas.Add(nodoParaEliminar.Clone());
                    nodo.RemoveChild(nodoParaEliminar);
                }
                Logger.DebugFormat("EliminarFirmasXML[FIN] se eliminaron {0} nodos", firmasEliminadas.Count);
                return firmasEliminadas;
            }

            //caso no recursivo con subjectSign no nulo
            Logger.DebugFormat("EliminarFirmasXML: inicio eliminación no recursiva de todos los nodos con subject=[{0}]", subjectSign); 
            // Removing from nodo inside this loop is allowed because the loop walks
            // nodosParaEliminar, which the removal leaves untouched.
            foreach (XmlElement node in nodosParaEliminar)
            {
                SignedXml signedXml = SignXmlUtils.LoadSignedXml(node);
                String subjectFirmante = SignXmlUtils.GetSubject(signedXml);
                if (signedXml == null || subjectSign.Equals(subjectFirmante, StringComparison.OrdinalIgnoreCase))
                {
                    firmasEliminadas.Add(node.Clone());
                    nodo.RemoveChild(node);
                }
            }
            Logger.DebugFormat("EliminarFirmasXML[FIN] se eliminaron {0} nodos con el subject=[{1}]", firmasEliminadas.Count, subjectSign);
            return firmasEliminadas;
        }

        /// <summary>
        /// Behaves identically to EliminarFirmas in every case; within this class it is called only
        /// from Firmar_adu.
        /// </summary>
        private static List<XmlNode> EliminarFirmasAdu(XmlElement nodo, bool recursivo = false, string subjectSign = null)
        {
            Logger.DebugFormat("EliminarFirmasXML[INI] nodo={0} recursivo={1} subject=[{2}]", nodo.Name, recursivo, subjectSign);
            List<XmlNode> firmasEliminadas = new List<XmlNode>();
            XmlNodeList nodosSignature = SignXmlUtils.GetNodosSignature(nodo);
            Logger.DebugFormat("EliminarFirmasXML: se encontraron {0} nodos Signature", nodosSignature.Count);

            if (nodosSignature.Count == 0)
            {
                Logger.DebugFormat("EliminarFirmasXML[FIN] no existen nodos Signature");
                return firmasEliminadas;
            }

            List<XmlElement> nodosParaEliminar;
            if (recursivo)
            {
                // caso recursivo y subject nulo, se eliminan todos los nodos
                if (string.IsNullOrWhiteSpace(subjectSign))
                {
                    Logger.DebugFormat("EliminarFirmasXML: inicio eliminación recusiva de todos los nodos");
                    // Same assumption as in EliminarFirmas: index 0 is taken until Count reaches
                    // zero.
                    while (nodosSignature.Count > 0)
                    {
                        firmasEliminadas.Add(nodosSignature[0].Clone());
                        nodosSignature[0].ParentNode.RemoveChild(nodosSignature[0]);
                    }
                    Logger.DebugFormat("EliminarFirmasXML[FIN] se eliminaron {0} nodos recursivamente", firmasEliminadas.Count);
                    return firmasEliminadas;
                }

                //caso recursivo y subject no nulo, se eliminan los nodos cuyos certificados contienen el subject informado
                Logger.DebugFormat("EliminarFirmasXML: inicio eliminación recursiva de los nodos con subject=[{0}]", subjectSign);
                var nodosAEliminar = new List<XmlNode>();
                // Collected first and removed in the following loop, so the enumerated list is not
                // changed mid-loop.
                foreach (XmlElement nodoSignature in nodosSignature)
                {
                    SignedXml signedXml = SignXmlUtils.LoadSignedXml(nodoSignature);
                    String subjectFirmante = SignXmlUtils.GetSubject(signedXml);
                    if (signedXml == null || subjectSign.Equals(subjectFirmante, StringComparison.OrdinalIgnoreCase))
                    {
                        nodosAEliminar.Add(nodoSignature);
                    }
                }

                foreach (XmlNode nodoAEliminar in nodosAEliminar)
                {
                    firmasEliminadas.Add(nodoAEliminar.Clone());
                    nodoAEliminar.ParentNode.RemoveChild(nodoAEliminar);
                }

                Logger.DebugFormat("EliminarFirmasXML[FIN] se eliminaron {0} recursivamente los nodos con subject=[{1}]", firmasEliminadas.Count, subjectSign);
                return firmasEliminadas;
            }

            //caso no recursivo, se eliminan sólo los nodos que son "hijos" del nodo
            nodosParaEliminar = new List<XmlElement>();
            foreach (XmlElement nodoSignature in nodosSignature)
            {
                if (nodoSignature.ParentNode.Equals(nodo))
                {
                    nodosParaEliminar.Add(nodoSignature);
                }
            }

            //caso no recursivo y con subjectSign nulo
            if (string.IsNullOrWhiteSpace(subjectSign))
            {
                Logger.DebugFormat("EliminarFirmasXML: inicio eliminación no recursiva de todos los nodos del nivel [cantidad={0}]", nodosParaEliminar.Count);
                foreach (XmlElement nodoParaEliminar in nodosParaEliminar)
                {
                    firmasEliminadas.Add(nodoParaEliminar.Clone());
                    nodo.RemoveChild(nodoParaEliminar);
                }
                Logger.DebugFormat("EliminarFirmasXML[FIN] se eliminaron {0} nodos", firmasEliminadas.Count);
                return firmasEliminadas;
            }

            //caso no recursivo con subjectSign no nulo
            Logger.DebugFormat("EliminarFirmasXML: inicio eliminación no recursiva de todos los nodos con subject=[{0}]", subjectSign);
            foreach (XmlElement node in nodosParaEliminar)
            {
                SignedXml signedXml = SignXmlUtils.LoadSignedXml(node);
                String subjectFirmante = SignXmlUtils.GetSubject(signedXml);
                if (signedXml == null || subjectSign.Equals(subjectFirmante, StringComparison.OrdinalIgnoreCase))
                {
                    firmasEliminadas.Add(node.Clone());
                    nodo.RemoveChild(node);
                }
            }
            Logger.DebugFormat("EliminarFirmasXML[FIN] se eliminaron {0} nodos con el subject=[{1}]", firmasEliminadas.Count, subjectSign);
            return firmasEliminadas;
        }

        /// <summary>
        /// Defaults to the ELIMINAR settings when parametros is null, and calls GetNodos without
        /// its third argument, unlike signing and validation. Recursivo and Subject choose which of
        /// the four removal cases runs for each selected element. The removed copies are dropped
        /// and only the changed document is returned.
        /// </summary>
        public string EliminarFirmas(string docXml, Parametros parametros)
        {
            if (parametros == null)
            {
                parametros = Parametros.Of(ServicioParm.ELIMINAR);
            }

            XmlDocument xmlDoc = SignXmlUtils.LoadXml(docXml, parametros.Compactar);
            XmlElement nodoBase = xmlDoc.DocumentElement;
            XmlNodeList nodos = SignXmlUtils.GetNodos(nodoBase, parametros.XmlRaiz);

            foreach (XmlElement nodo in nodos)
            {
                EliminarFirmas(nodo, parametros.Recursivo, parametros.Subject);
            }

            return xmlDoc.InnerXml;
        }

        /// <summary>
        /// False when either subject is blank or the certificate is null; otherwise a whole-string
        /// comparison ignoring case, e.g. "CN=Firma" and "cn=firma" are equal.
        /// </summary>
        private static bool IsSubjectEquals(string subject, X509Certificate2 certificado)
        {
            if (string.IsNullOrWhiteSpace(subject) || certificado == null)
            {
                return false;
            }
            string subjectCertificado = certificado.Subject;
            if (string.IsNullOrWhiteSpace(subjectCertificado))
            {
                return false;
            }
            return subject.Equals(subjectCertificado, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Collects one FirmanteXml for each loadable Signature under the elements that nodoRaiz
        /// picks, skipping those that fail to load. With a subject, only signatures whose
        /// certificate subject matches are kept; with a blank one, all are kept.
        /// </summary>
        private static List<FirmanteXml> GetFirmantes(XmlElement nodoBase, string nodoRaiz = null, bool recursivo = false, string subjectCert = null)
        {
            Logger.DebugFormat("GetFirmantes[INI] nodoBase=<{0}> nodoRaiz={1} recursivo={2} subject={3}", nodoBase.Name, nodoRaiz, recursivo, subjectCert);
            List<FirmanteXml> firmantes = new List<FirmanteXml>();
            foreach (XmlElement nodo in SignXmlUtils.GetNodos(nodoBase, nodoRaiz))
            {
                XmlNodeList nodosSignature = SignXmlUtils.GetNodosSignature(nodo);
                Logger.DebugFormat("GetFirmantes: se encontraron {0} nodos <Signature>", nodosSignature.Count);
                foreach (XmlElement nodoSignature in nodosSignature)
                {
                    // Non-recursive calls keep only direct-child signatures, which is how
                    // CheckFirmaUnica limits itself to the element being signed.
                    if (recursivo || nodo.Equals(nodoSignature.ParentNode))
                    {
                        var signedXml = SignXmlUtils.LoadSignedXml(nodoSignature);
                        if (signedXml != null)
                        {
                            FirmanteXml firmante = new FirmanteXml();
                            firmante.SignedXml = signedXml;
                            // If GetCertificado yields null, IsSubjectEquals rejects this signer
                            // when a subject filter is set; with no filter the signer is still
                            // kept.
                            firmante.Certificado = SignXmlUtils.GetCertificado(signedXml);
                            // The parent element, i.e. the signed element, not the Signature
                            // itself; in JSON it appears only as that element's name.
                            firmante.XmlNode = nodoSignature.ParentNode;

                            if (string.IsNullOrWhiteSpace(subjectCert) || IsSubjectEquals(subjectCert, firmante.Certificado))
                            {
                                firmantes.Add(firmante);
                                Logger.DebugFormat("GetFirmantes: firmante={0}", firmante);
                            }
                        }
                    }
                }
            }
            Logger.DebugFormat("GetFirmantes[FIN] firmantes encontrados={0} en nodoBase=<{1}> nodoRaiz=<{2}>", firmantes.Count, nodoBase.Name, nodoRaiz);
            return firmantes;
        }

        /// <summary>
        /// Public entry: defaults to the FIRMANTES settings and passes XmlRaiz, Recursivo and
        /// Subject straight to the private overload.
        /// </summary>
        public List<FirmanteXml> GetFirmantes(string docXml, Parametros parametros)
        {
            if (parametros == null)
            {
                parametros = Parametros.Of(ServicioParm.FIRMANTES);
            }

            XmlDocument xmlDoc = SignXmlUtils.LoadXml(docXml, parametros.Compactar);

            XmlElement nodoBase = xmlDoc.DocumentElement;

            return GetFirmantes(nodoBase, parametros.XmlRaiz, parametros.Recursivo, parametros.Subject);
        }
    }
}
