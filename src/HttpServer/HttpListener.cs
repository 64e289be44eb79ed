/*
 * Accepts TCP connections on one port and runs a caller-supplied handler once per connection, with
 * a context built over that connection's stream, which is wrapped in TLS when a certificate was
 * given. Start opens the socket and starts a background accept thread, which queues each accepted
 * client to the thread pool. There Atender builds the request, which reads the whole header and
 * body up front, and the response, calls the handler, and then disposes the client. Stop clears
 * IsListening and closes the socket; the pending accept then throws and the loop ends. An error on
 * one connection is logged and does not touch the others.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using log4net;

namespace MelsaRio.HttpServer
{
    /// <summary>
    /// The response writes the member name as the reason phrase, so a number outside these three
    /// comes out as the number itself, for example 404 gives "404 404".
    /// </summary>
    public enum HttpStatusCode
    {
        OK = 200,
        BadRequest = 400,
        InternalServerError = 500
    }

    public class HttpListenerContext
    {
        public HttpListenerRequest Request { get; private set; }
        public HttpListenerResponse Response { get; private set; }

        public HttpListenerContext(HttpListenerRequest request, HttpListenerResponse response)
        {
            Request = request;
            Response = response;
        }
    }

    public class RequestEventArgs : EventArgs
    {
        public HttpListenerContext Context { get; private set; }

        public RequestEventArgs(HttpListenerContext context)
        {
            Context = context;
        }
    }

    /// <summary>
    /// Listens on a TCP port and hands each accepted connection, one request each, to the
    /// handler on a pool thread; the connection is closed after the answer. With a certificate
    /// each connection is TLS, without one it is plain HTTP.
    /// </summary>
    public class HttpListener
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(HttpListener));

        private readonly TcpListener _tcpListener;
        private readonly EventHandler<RequestEventArgs> _handler;
        private readonly X509Certificate2 _certificado;

        public bool IsListening { get; private set; }

        /// <summary>
        /// soloLocal listens on the loopback address only, else on every address.
        /// </summary>
        public HttpListener(int port, EventHandler<RequestEventArgs> handler, bool soloLocal, X509Certificate2 certificado)
        {
            // Loopback lets only this machine connect; Any accepts connections from the network
            // too.
            _tcpListener = new TcpListener(soloLocal ? IPAddress.Loopback : IPAddress.Any, port);
            _handler = handler;
            _certificado = certificado;
        }

        public void Start()
        {
            // Binding happens here, so a port already in use makes Start throw before any thread
            // exists.
            _tcpListener.Start();
            // Set before the thread starts; otherwise the loop could see false and return at once.
            IsListening = true;
            // A background thread does not keep the process alive once the application ends.
            new Thread(Aceptar) { IsBackground = true, Name = "HttpListener" }.Start();
        }

        public void Stop()
        {
            // Cleared first so that a client accepted just before the socket closes does not start
            // another round of the loop.
            IsListening = false;
            _tcpListener.Stop();
        }

        private void Aceptar()
        {
            while (IsListening)
            {
                TcpClient cliente;
                try
                {
                    cliente = _tcpListener.AcceptTcpClient();
                }
                catch (Exception e)
                {
                    // Stop closes the socket under a pending accept.
                    Logger.DebugFormat("Aceptar[FIN] {0}", e.Message);
                    return;
                }
                // cliente is declared inside the loop, so each queued item captures its own client
                // and not the next one.
                ThreadPool.QueueUserWorkItem(estado => Atender(cliente));
            }
        }

        private void Atender(TcpClient cliente)
        {
            try
            {
                using (cliente)
                {
                    Stream stream = cliente.GetStream();
                    if (_certificado != null)
                    {
                        var sslStream = new SslStream(stream);
                        // The handshake runs on the pool thread; a failed handshake throws into
                        // the catch below, and the using still closes the connection.
                        sslStream.AuthenticateAsServer(_certificado);
                        stream = sslStream;
                    }
                    // The request constructor blocks until the full body has arrived and throws on
                    // a malformed header or an early close; such a connection gets no answer.
                    var context = new HttpListenerContext(new HttpListenerRequest(stream), new HttpListenerResponse(stream));
                    // The handler runs synchronously, and nothing reaches the client unless it
                    // calls Response.Close before returning, because the using then disposes the
                    // client.
                    _handler(this, new RequestEventArgs(context));
                }
            }
            catch (Exception e)
            {
                Logger.Error("Atender[ERR] al atender la conexión:", e);
            }
        }
    }
}
