/*
 * Runs a local HTTP listener on port 5001 and dispatches each request by method: GET returns a
 * fixed HTML page, OPTIONS answers the CORS preflight, and POST checks the origin, parses the
 * zFEL-Parametros header into Parametros and, for XML bodies, hands the text to FirmadorXml to
 * sign, validate, list signers or remove signatures. Allowed origins are regular expressions held
 * in a static list that the constructor fills. Iniciar must run before any request is served;
 * Detener or Dispose stops and clears the listener. OnRequestEvent turns LocalException into a 400
 * error and any other exception into a 500 fail, then closes the response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using MelsaRio.HttpServer;
using System.Net.Mime;
using System.Text.RegularExpressions;
using log4net;

namespace MelsaRio
{
	public class LocalWebServer : IDisposable
	{
		private static readonly ILog Logger = LogManager.GetLogger(typeof(LocalWebServer));
	   
		/// <summary>
		/// Header carrying the pipe-separated parameter string; it is also listed as an allowed
		/// header in the preflight answer, without which browsers would not send it cross-origin.
		/// </summary>
		static readonly string HEADER_PARAMETERS = "zFEL-Parametros";
		static readonly Int32 HTTP_PORT = 5001;
		
		private HttpListener _httpListener = null;

		/// <summary>
		/// Static, so the patterns from the most recently constructed instance apply to every
		/// instance; CheckOrigin accepts an origin when any one pattern matches it.
		/// </summary>
		private static List<string> RGX_ORIGINS;

		public static void Main()
		{
			new LocalWebServer().Iniciar();
		}

		/// <summary>
		/// A null or empty array falls back to the single default pattern, so the list is never
		/// empty.
		/// </summary>
		public LocalWebServer(String[] rgxOrigenes = null)
		{
			_httpListener = null;
			if (rgxOrigenes != null && rgxOrigenes.Length > 0)
			{
				RGX_ORIGINS = rgxOrigenes.ToList<string>();
			}
			else 
			{
				RGX_ORIGINS = new List<string>();
				// Accepts http or https origins of that domain or any subdomain, with .cl or .com
				// either ending the string or followed by a slash.
				RGX_ORIGINS.Add("(http|https):\\/\\/(.+\\.)*garsaro\\.(cl$|cl\\/|com$|com\\/)");
			}
		}

		public Boolean IsIniciado
		{
			get 
			{
				// True only while a listener exists and reports that it is listening.
				return _httpListener != null && _httpListener.IsListening;
			}
		}

		public void Iniciar()
		{
			Logger.InfoFormat("Iniciar[INI] port={0}", HTTP_PORT);
			try
			{
				// Sets the process-wide protocol used by ServicePointManager connections to TLS
				// 1.2 only.
				System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
				_httpListener = new HttpListener(HTTP_PORT, OnRequestEvent, true, null);
				this._httpListener.Start();
            }
            catch (Exception e)
			{
				// Any start failure is logged with its cause and rethrown as a LocalException that
				// carries only this message.
				var msgError = String.Format("No fue posible iniciar el servidor https://localhost:{0}", HTTP_PORT);
				Logger.Error("Iniciar[ERR] " + msgError, e);
				throw new LocalException(msgError);
			}
			Logger.InfoFormat("Iniciar[FIN] port={0}", HTTP_PORT);
		}

		public void Detener() 
		{
			Logger.Info("Detener[INI]");
			// A listener that exists but is not listening is left in place; the next Iniciar
			// replaces it.
			if (this.IsIniciado) 
			{
				this._httpListener.Stop();
				// Clearing the field makes IsIniciado false and lets Iniciar build a fresh
				// listener.
				this._httpListener = null;
			}
			Logger.Info("Detener[FIN]");
		}

		/// <summary>
		/// Unknown methods get a 400 with no messages. The output stream and the response are
		/// closed after the handler and the catches have run, which ends the exchange.
		/// </summary>
		private void OnRequestEvent(object sender, RequestEventArgs args)
        {
			var context = args.Context;
			var response = context.Response;
			try
			{
				var method = context.Request.HttpMethod;
				switch (method)
				{
					case "GET":
						OnGET(context);
						break;
					case "POST":
						OnPOST(context);
						break;
					case "OPTIONS":
						OnOPTIONS(context);
						break;
					default:
						ResponseFactory.OfError(response);
						break;
				}
			}
			catch (LocalException e)
			{
				Logger.Error("OnRequest[ERR] se obtuvo una LocalException:", e);
				ResponseFactory.OfError(response, e.Message);
			}
			catch (Exception e)
			{
				Logger.Error("OnRequest[ERR] se obtuvo una Exception:", e);
				ResponseFactory.OfFail(response, e.Message);
			}
			response.OutputStream.Close();
			response.Close();
		}

		/// <summary>
		/// Reads the whole body as text and uses a new FirmadorXml for each request; PING is
		/// answered in OnPOST before this method is reached.
		/// </summary>
		private void AtenderXML(HttpListenerRequest request, HttpListenerResponse response, Parametros parametros)
		{
			Logger.DebugFormat("AtenderXML[INI] parametros={0}", parametros);
			var xml = ToString(request);
			Logger.DebugFormat("AtenderXML: xml estraído desde el body\n{0}", xml);

			var firmador = new FirmadorXml();

			switch (parametros.Servicio)
			{
				case ServicioParm.FIRMAR:
					{
						var xmlFirmado = firmador.Firmar(xml, parametros);
						ResponseFactory.OfBodyXml(response, xmlFirmado);
						Logger.DebugFormat("AtenderXML[FIN] después de firmar el xml - parametros={0} xmlFirmado=\n{1}", parametros, xmlFirmado);
						break;
					}
				case ServicioParm.FIRMAR_ADU:
					{
						var xmlFirmado = firmador.Firmar_adu(xml, parametros);
						ResponseFactory.OfBodyXml(response, xmlFirmado);
						Logger.DebugFormat("AtenderXML[FIN] después de firmar el xml - parametros={0} xmlFirmado=\n{1}", parametros, xmlFirmado);
						break;
					}
				case ServicioParm.VALIDAR:
					{
						var exito = firmador.ValidarFirmas(xml, parametros);
						if (exito) 
						{
							Logger.DebugFormat("AtenderXML[FIN] validación exitosa del XML");
							ResponseFactory.OfSuccess(response, "XML validado con éxito");
						}
						else
						{
							Logger.DebugFormat("AtenderXML[FIN] validación no exitosa del XML");
							ResponseFactory.OfError(response, "XML no fue validado con éxito");
						}
						break;
					}
				case ServicioParm.FIRMANTES:
					{
						var firmantes = firmador.GetFirmantes(xml, parametros);
						ResponseFactory.OfSuccess(response, firmantes);
						break;
					}
				case ServicioParm.ELIMINAR:
					{
						var xmlFirmado = firmador.EliminarFirmas(xml, parametros);
						Logger.DebugFormat("AtenderXML[FIN] despues de eliminar las firmas\n{0}", xmlFirmado);
						ResponseFactory.OfBodyXml(response, xmlFirmado);
						break;
					}
			}
		}

		private void OnPOST(HttpListenerContext context)
		{
			Logger.InfoFormat("OnPOST[INI] context={0}", context);
			// The origin is checked first, so a rejected origin gets a 400 even for PING.
			this.CheckOrigin(context);
			Logger.InfoFormat("OnPOST: después de validar el Origen");
			var request = context.Request;
			var response = context.Response;
			var parametros = ToParametros(request, response);
			Logger.InfoFormat("OnPOST: parámetros recibidos={0}", parametros);
			// A header without a servicio key parses as PING and is answered here without looking
			// at the body.
			if (parametros.Servicio == ServicioParm.PING)
			{
				Logger.InfoFormat("OnPOST[FIN] respondiendo que el servicio está en ejecución - parametros={0}", parametros);
				ResponseFactory.OfSuccess(response, "Servicio en ejecución");
				return;
			}
			if (!request.HasEntityBody) 
			{
				ResponseFactory.OfError(response, "Request no contiene Body");
				Logger.InfoFormat("OnPOST[FIN] el request recibido no tiene body");
				return;
			}
			// A missing or malformed Content-Type makes this constructor throw, and OnRequestEvent
			// turns that into a 500 fail.
			var ct = new ContentType(request.ContentType);
			Logger.DebugFormat("OnPOST: después de extraer el contentType={0}", ct);
			// MediaType excludes parameters such as charset and is lowered here, so the match
			// ignores case; any other media type writes no body.
			switch (ct.MediaType.ToLower()) 
			{
				case "text/xml":
				case "application/xml":
					AtenderXML(request, response, parametros);
					break;
				case "application/pdf":
					ResponseFactory.OfError(response, "No implementado");
					break;
			}
			Logger.InfoFormat("OnPOST[FIN] contentType={0} response={1}", ct, response);
		}
		
		private void OnGET(HttpListenerContext context)
		{
			Logger.InfoFormat("OnGET[INI] context={0}", context);
			var response = context.Response;
			// GET skips the origin check and returns an embedded HTML resource.
			ResponseFactory.OfBodyHtml(response, Properties.Resources.HtmlOk);
			Logger.InfoFormat("OnGET[FIN] response={0}", response);
		}

		private void CheckOrigin(HttpListenerContext context)
		{
			// A missing Origin header gives null, which makes IsMatch throw; that, like an invalid
			// pattern, is caught and reported as an unauthorised origin.
			var origen = context.Request.Headers["Origin"];
			Logger.DebugFormat("CheckOrigin[INI] origen={0}", origen);
			var findMatch = false;
			try
			{
				foreach (string rgxStr in RGX_ORIGINS)
				{
					var rgx = new Regex(rgxStr);
					if (rgx.IsMatch(origen))
					{
						findMatch = true;
						break;
					}
				}
			}
			catch (Exception)
			{
				Logger.ErrorFormat("CheckOrigin[ERR] Origen no pudo ser analizado: {0}", origen);
				throw new LocalException(String.Format("Origen no autorizado: {0}", origen));
			}
			if (!findMatch)
			{
				Logger.DebugFormat("CheckOrigin[FIN] Origen no fue autorizado: {0}", origen);
				throw new LocalException(String.Format("Origen no fue autorizado: {0}", origen));
			}
			var response = context.Response;
			// Echoing the exact origin together with Vary: Origin keeps caches from serving one
			// origin's CORS answer to another.
			response.AddHeader("Access-Control-Allow-Origin", origen);
			response.AddHeader("Vary", "Origin");
			Logger.DebugFormat("CheckOrigin[FIN] Origen autorizado: {0}", origen);
		}

		private void OnOPTIONS(HttpListenerContext context)
		{
			Logger.InfoFormat("OnOPTIONS[INI] context={0}", context);
			var response = context.Response;
			// A rejected origin is only logged, so the preflight still gets 200 but without the
			// allow headers, and the browser then refuses the real request.
			try
			{
				this.CheckOrigin(context);
				response.AddHeader("Access-Control-Allow-Headers", "Content-Type, " + HEADER_PARAMETERS);
				response.AddHeader("Access-Control-Allow-Methods", "POST");
			}
			catch (LocalException e)
			{
				Logger.Error("OnOPTIONS[ERR] ", e);
			}
			ResponseFactory.OfSuccess(response);
			Logger.InfoFormat("OnOPTIONS[FIN] response={0}", response);
		}

		private static Parametros ToParametros(HttpListenerRequest request, HttpListenerResponse response)
		{
			// A missing header yields null, which Parametros.Of turns into FIRMAR defaults, so
			// such a POST goes on to the body.
			var parametrosValue = request.Headers[HEADER_PARAMETERS];
			Logger.DebugFormat("ToParameters: parametros extraídos desde los Headers [{0}]", parametrosValue);
			return Parametros.Of(parametrosValue);
		}

		private static String ToString(HttpListenerRequest request)
		{
			// Decodes with the request's ContentEncoding; the using disposes the input stream once
			// the whole body has been read.
			using (var stream = request.InputStream)
				return new StreamReader(stream, request.ContentEncoding).ReadToEnd();
		}

		private static byte[] ToBytes(HttpListenerRequest request)
		{
			return null;
		}
		
		public void Dispose()
		{
			// Dispose only stops the listener, so the same server can be started again with
			// Iniciar.
			Detener();
		}
		
	}
}
