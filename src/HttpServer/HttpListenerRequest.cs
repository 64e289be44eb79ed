/*
 * Parses one HTTP/1.x request from a stream, all inside the constructor, which blocks until the
 * complete body has arrived. The header is read byte by byte up to the blank line, decoded as
 * Latin-1 and split into the method and a header collection whose names ignore case. The body is
 * read fully into a MemoryStream, so a handler can both read it and ask its length.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net.Mime;
using System.Text;

namespace MelsaRio.HttpServer
{
    /// <summary>
    /// One request read from the connection: the request line, the headers, and the body by
    /// its Content-Length.
    /// </summary>
    public class HttpListenerRequest
    {
        /// <summary>
        /// Latin-1 maps each byte 0 to 255 to one character, so any header bytes decode without
        /// loss; the response encodes its header with it too.
        /// </summary>
        internal static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

        public string HttpMethod { get; private set; }
        public NameValueCollection Headers { get; private set; }
        public Stream InputStream { get; private set; }

        public string ContentType
        {
            get { return Headers["Content-Type"]; }
        }

        public bool HasEntityBody
        {
            // True exactly when Content-Length was above zero, since the MemoryStream holds the
            // whole body.
            get { return InputStream.Length > 0; }
        }

        /// <summary>
        /// The charset of Content-Type, else UTF-8.
        /// </summary>
        public Encoding ContentEncoding
        {
            get
            {
                // For "application/xml; charset=ISO-8859-1" this yields that encoding; a charset
                // name GetEncoding does not know makes it throw.
                var charSet = ContentType == null ? null : new ContentType(ContentType).CharSet;
                return string.IsNullOrEmpty(charSet) ? Encoding.UTF8 : Encoding.GetEncoding(charSet);
            }
        }

        public HttpListenerRequest(Stream stream)
        {
            Headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
            // RemoveEmptyEntries drops the empty pieces left by the closing blank line; a
            // connection that sends nothing leaves lineas empty, and lineas[0] throws.
            var lineas = LeerEncabezado(stream).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            HttpMethod = lineas[0].Split(' ')[0];
            for (int i = 1; i < lineas.Length; i++)
            {
                // posicion > 0 skips lines without a colon or with an empty name; a repeated
                // header is kept, and reading it returns the values joined by commas.
                var posicion = lineas[i].IndexOf(':');
                if (posicion > 0)
                {
                    Headers.Add(lineas[i].Substring(0, posicion).Trim(), lineas[i].Substring(posicion + 1).Trim());
                }
            }
            // A client that sent "Expect: 100-continue" waits for this interim answer before
            // sending the body, so it has to go out before the body is read.
            if ("100-continue".Equals(Headers["Expect"], StringComparison.OrdinalIgnoreCase))
            {
                var continuar = Latin1.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                stream.Write(continuar, 0, continuar.Length);
            }
            // Without Content-Length the body is empty; a value that is not a number throws
            // FormatException.
            var body = new byte[Headers["Content-Length"] == null ? 0 : long.Parse(Headers["Content-Length"])];
            for (int leidos = 0, n; leidos < body.Length; leidos += n)
            {
                // Read may return fewer bytes than asked, so the loop repeats until the array is
                // full or the stream ends.
                n = stream.Read(body, leidos, body.Length - leidos);
                if (n == 0)
                {
                    throw new EndOfStreamException("La conexión se cerró antes del fin del body");
                }
            }
            InputStream = new MemoryStream(body);
        }

        /// <summary>
        /// Reads byte by byte up to the blank line, so that nothing of the body is taken.
        /// </summary>
        private static string LeerEncabezado(Stream stream)
        {
            var encabezado = new MemoryStream();
            // The last four bytes read; "\r\n\r\n" ends the header.
            int b, ultimos = 0;
            // ultimos keeps the last four bytes packed into an int, so after "\r\n\r\n" it equals
            // 0x0D0A0D0A. It is tested before the next read, so no byte of the body is consumed. A
            // read of -1 also ends the loop.
            while (ultimos != 0x0D0A0D0A && (b = stream.ReadByte()) >= 0)
            {
                encabezado.WriteByte((byte)b);
                ultimos = (ultimos << 8) | b;
            }
            return Latin1.GetString(encabezado.ToArray());
        }
    }
}
