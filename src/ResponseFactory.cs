/*
 * Writes HTTP responses, either as JSON envelopes with a status, messages and data, or as raw XML,
 * PDF or HTML bodies. Each Of method sets the status code first, then writes the body with its
 * content type and byte length. Write failures are logged and swallowed, so callers are not told
 * about them.
 */
using Newtonsoft.Json;
using System;
using System.Net.Mime;
using System.Text;
using log4net;
using MelsaRio.HttpServer;

namespace MelsaRio
{
    class ResponseFactory
    {

		private static readonly ILog Logger = LogManager.GetLogger(typeof(ResponseFactory));

		/// <summary>
		/// Serialized by Json.NET with null fields included, for example
		/// {"status":"error","messages":["x"],"data":null}.
		/// </summary>
		internal class JSend
		{
			public String status;
			public String[] messages;
			public Object data;
		}

		/// <summary>
		/// 200 maps to "success", 500 to "fail" and any other code to "error". Calling with no
		/// messages yields an empty array, not null.
		/// </summary>
		private static string toJson(HttpStatusCode statusCode, Object data = null, params string[] messages) 
		{
			var jsend = new JSend();
			switch (statusCode)
			{
				case HttpStatusCode.OK:
					jsend.status = "success";
					break;
				case HttpStatusCode.InternalServerError:
						jsend.status = "fail";
						break;
				default:
						jsend.status = "error";
						break;
			}			
			jsend.messages = messages;
            jsend.data = data;
            var json = JsonConvert.SerializeObject(jsend, Formatting.None);
            Logger.InfoFormat("toJson: statusCode={0} json={1}", statusCode, json);
            return json;
        }

		/// <summary>
		/// A null body writes nothing, so only the status already set is sent.
		/// </summary>
		private static void WriteString(HttpListenerResponse response, string contentType, string data)
		{
			try {
				if (data != null) {
					var buffer = Encoding.UTF8.GetBytes(data);
					response.ContentEncoding = Encoding.UTF8;
					// The length counts UTF-8 bytes, not characters: "éxito" has 5 characters but
					// 6 bytes.
					response.ContentLength64 = buffer.Length;
					response.ContentType = contentType;
					response.OutputStream.Write(buffer, 0, buffer.Length);
				}
			}
			catch (Exception e)
			{
				Logger.Error("WriteString[ERR] al escribir el response:", e);
			}
		}

		private static void WriteBytes(HttpListenerResponse response, string contentType, byte[] data)
		{
			try {
				// Parsing through ContentType rejects a malformed type before anything is written;
				// the exception is logged below.
				response.ContentType = new ContentType(contentType).ToString();
				if (data != null) {
					response.ContentLength64 = data.Length;
					response.ContentType = contentType;
					response.OutputStream.Write(data, 0, data.Length);
				}
			}
			catch (Exception e)
			{
				Logger.Error("WriteBytes[ERR] al escribir el response:", e);
			}
		}
		
		public static void OfError(HttpListenerResponse response, params string[] messages) 
		{
			response.StatusCode = (int)HttpStatusCode.BadRequest;
			var json = toJson(HttpStatusCode.BadRequest, null, messages);
            WriteString(response, "application/json", json);
		}

		public static void OfFail(HttpListenerResponse response, params string[] messages)
		{
			response.StatusCode = (int)HttpStatusCode.InternalServerError;
			var json = toJson(HttpStatusCode.InternalServerError, null, messages);
			WriteString(response, "application/json", json);
		}
		
		/// <summary>
		/// With no messages this yields {"status":"success","messages":[],"data":null}, as the
		/// preflight answer does.
		/// </summary>
		public static void OfSuccess(HttpListenerResponse response, params string[] messages)
		{
			response.StatusCode = (int)HttpStatusCode.OK;
			var json = toJson(HttpStatusCode.OK, null, messages);
			WriteString(response, "application/json", json);
		}

		/// <summary>
		/// A single string argument binds to the params overload above, because string is a closer
		/// match than Object, so the string lands in messages rather than in data.
		/// </summary>
		public static void OfSuccess(HttpListenerResponse response, Object @object)
		{
			response.StatusCode = (int)HttpStatusCode.OK;
			var json = toJson(HttpStatusCode.OK, @object);
			WriteString(response, "application/json", json);
		}

		public static void OfBodyXml(HttpListenerResponse response, string xml)
		{
			response.StatusCode = (int)HttpStatusCode.OK;
			WriteString(response, "application/xml", xml);
		}

		public static void OfBodyPdf(HttpListenerResponse response, byte[] data)
		{
			response.StatusCode = (int)HttpStatusCode.OK;
			WriteBytes(response, "application/pdf", data);
		}

		public static void OfBodyHtml(HttpListenerResponse response, string html)
		{
			response.StatusCode = (int)HttpStatusCode.OK;
			WriteString(response, "text/html", html);
		}
	}
}
