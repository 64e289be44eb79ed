/*
 * Buffers a response in memory and writes all of it to the connection when Close is called. Close
 * writes the status line, Content-Type, a Content-Length taken from the buffered body, the added
 * headers, "Connection: close", and then the body. Nothing reaches the client before Close, and
 * each call writes the whole response again.
 */
using System;
using System.IO;
using System.Text;

namespace MelsaRio.HttpServer
{
    /// <summary>
    /// Holds the answer until Close, which writes the status line, the headers and the body
    /// written to OutputStream, even when OutputStream was closed before.
    /// </summary>
    public class HttpListenerResponse
    {
        private readonly Stream _stream;
        private readonly StringBuilder _headers = new StringBuilder();
        private readonly MemoryStream _body = new MemoryStream();

        public int StatusCode { get; set; }
        public Encoding ContentEncoding { get; set; }
        public long ContentLength64 { get; set; }
        public string ContentType { get; set; }

        public Stream OutputStream
        {
            get { return _body; }
        }

        public HttpListenerResponse(Stream stream)
        {
            _stream = stream;
            // 200 unless the handler sets another code.
            StatusCode = (int)HttpStatusCode.OK;
        }

        public void AddHeader(string name, string value)
        {
            // Headers go out in the order they were added, after Content-Length, with no check for
            // duplicates.
            _headers.Append(name).Append(": ").Append(value).Append("\r\n");
        }

        public void Close()
        {
            // MemoryStream keeps its bytes after it is closed.
            var body = _body.ToArray();
            var respuesta = new StringBuilder();
            // The reason phrase is the enum name, so 400 gives "HTTP/1.1 400 BadRequest".
            respuesta.AppendFormat("HTTP/1.1 {0} {1}\r\n", StatusCode, (HttpStatusCode)StatusCode);
            if (ContentType != null)
            {
                // With UTF-8 set, "text/html" becomes "text/html; charset=utf-8"; a type that
                // already contains "charset" is written as it is.
                var charSet = (ContentEncoding == null || ContentType.Contains("charset")) ? "" : "; charset=" + ContentEncoding.WebName;
                respuesta.Append("Content-Type: ").Append(ContentType).Append(charSet).Append("\r\n");
            }
            // The length always comes from the buffered bytes; ContentLength64 is not read here.
            respuesta.Append("Content-Length: ").Append(body.Length).Append("\r\n");
            respuesta.Append(_headers).Append("Connection: close\r\n\r\n");
            var encabezado = HttpListenerRequest.Latin1.GetBytes(respuesta.ToString());
            _stream.Write(encabezado, 0, encabezado.Length);
            _stream.Write(body, 0, body.Length);
            _stream.Flush();
        }
    }
}
