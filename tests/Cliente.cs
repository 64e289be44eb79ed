using System.Net.Http;
using System.Text;
using Xunit;

// Every test that listens takes the service's fixed port 5001.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelsaRio.Tests
{
    /// <summary>
    /// Sends a request to the service on localhost:5001 as a page of an allowed origin would.
    /// </summary>
    static class Cliente
    {
        public const string ORIGEN = "https://app.garsaro.cl";

        private static readonly HttpClient Http = new HttpClient();

        public static HttpResponseMessage Enviar(HttpMethod metodo, string parametros = null, string xml = null,
            string origen = ORIGEN, string tipo = "application/xml")
        {
            var request = new HttpRequestMessage(metodo, "http://localhost:5001/");
            if (origen != null)
            {
                request.Headers.Add("Origin", origen);
            }
            if (parametros != null)
            {
                request.Headers.Add("zFEL-Parametros", parametros);
            }
            if (xml != null)
            {
                request.Content = new StringContent(xml, Encoding.UTF8, tipo);
            }
            return Http.SendAsync(request).Result;
        }

        public static string Texto(this HttpResponseMessage response)
        {
            return response.Content.ReadAsStringAsync().Result;
        }
    }
}
