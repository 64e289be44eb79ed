/*
 * Holds the options for one request, parsed from a header of pipe-separated key=value pairs whose
 * keys ignore case and whose values are trimmed. Of(String) and OfAdu(String) start from signing
 * defaults, overwrite fields from recognised pairs, then rebuild through Of(servicio, base) or
 * OfAdu(servicio, base). The rebuild copies only the fields the chosen service uses and resets or
 * leaves unset the rest. Unknown keys, pairs without a key or value, and booleans that fail to
 * parse are ignored; a missing or unknown service becomes PING. ToString serializes to compact
 * JSON for the logs.
 */
using Newtonsoft.Json;
using System;

namespace MelsaRio
{
	public class Parametros
	{
		// Propiedades
		public ServicioParm Servicio { get; set; }
		/// <summary>
		/// Each property is read from the header key of the same name in lower case, except XmlRaiz
		/// and RefId, which come from xml-raiz and ref-id.
		/// </summary>
		public AccionParm Accion { get; set; }
		public string RefId { get; set; }
		public string XmlRaiz { get; set; }
		public Boolean Compactar { get; set; }
		public string Subject { get; set; }
		public Boolean Unica { get; set; }
		public Boolean Recursivo { get; set; }

		/// <summary>
		/// Null or an unrecognised word gives AGREGAR; " Reemplazar " is trimmed and lowered,
		/// giving REEMPLAZAR.
		/// </summary>
		private static AccionParm ToAccion(String value)
		{
			if (value == null)
			{
				return AccionParm.AGREGAR;
			}
			switch (value.Trim().ToLower())
			{
				case "agregar":
					return AccionParm.AGREGAR;
				case "reemplazar":
					return AccionParm.REEMPLAZAR;
			}
			return AccionParm.AGREGAR;
		}

		/// <summary>
		/// Null or an unrecognised word gives PING, so a misspelt service is answered as a ping
		/// rather than rejected.
		/// </summary>
		private static ServicioParm ToServicio(String value)
		{
			if (value == null)
			{
				return ServicioParm.PING;
			}
			switch (value.Trim().ToLower())
			{
				case "ping":
					return ServicioParm.PING;
				case "firmar":
					return ServicioParm.FIRMAR;
				case "firmar_adu":
					return ServicioParm.FIRMAR_ADU;
				case "firmantes":
					return ServicioParm.FIRMANTES;
				case "eliminar":
					return ServicioParm.ELIMINAR;
				case "validar":
					return ServicioParm.VALIDAR;
			}
			return ServicioParm.PING;
		}

		public override string ToString()
		{
			return JsonConvert.SerializeObject(this, Formatting.None);
		}

		/// <summary>
		/// Protected, so callers go through the Of and OfAdu factories, which set the fields each
		/// service needs.
		/// </summary>
		protected Parametros() 
		{
			this.Servicio = ServicioParm.PING;
		}

		/// <summary>
		/// When baseParm is null, string fields become "" and Compactar and Unica become true where
		/// the case sets them. Fields that a case does not assign keep their constructor values.
		/// </summary>
		public static Parametros Of(ServicioParm servicio, Parametros baseParm = null)
		{
			var e = new Parametros();
			e.Servicio = servicio;
			switch (servicio)
			{
				// PING ignores baseParm entirely and clears every field.
				case ServicioParm.PING:
					{
						e.Accion = AccionParm.AGREGAR;
						e.XmlRaiz = null; // que use el default
						e.RefId = null; // que use el default
						e.Compactar = false;
						e.Unica = false;
						e.Subject = null; // que use el default
						e.Recursivo = false;
						break;
					}
				// Recursivo is forced false for signing even if the header asked for true.
				case ServicioParm.FIRMAR:
					{
						e.Accion = (baseParm == null) ? AccionParm.AGREGAR : baseParm.Accion;
						e.XmlRaiz = (baseParm == null) ? "" : baseParm.XmlRaiz;
						e.RefId = (baseParm == null) ? "" : baseParm.RefId;
						e.Compactar = (baseParm == null) ? true : baseParm.Compactar;
						e.Unica = (baseParm == null) ? true : baseParm.Unica;
						e.Subject = (baseParm == null) ? "" : baseParm.Subject;
						e.Recursivo = false;
						break;
					} 
				case ServicioParm.FIRMAR_ADU:
					{
						e.Accion = (baseParm == null) ? AccionParm.AGREGAR : baseParm.Accion;
						e.XmlRaiz = (baseParm == null) ? "" : baseParm.XmlRaiz;
						e.RefId = (baseParm == null) ? "" : baseParm.RefId;
						e.Compactar = (baseParm == null) ? true : baseParm.Compactar;
						e.Unica = (baseParm == null) ? true : baseParm.Unica;
						e.Subject = (baseParm == null) ? "" : baseParm.Subject;
						e.Recursivo = false;
						break;
					}
				// Accion, RefId and Unica are not assigned; Compactar is forced false.
				case ServicioParm.FIRMANTES:
					{
						e.XmlRaiz = (baseParm == null) ? "" : baseParm.XmlRaiz;
						e.Recursivo = (baseParm == null) ? false : baseParm.Recursivo;
						e.Subject = (baseParm == null) ? "" : baseParm.Subject;
						e.Compactar = false;
						break;
					}
				// Only XmlRaiz and Recursivo survive, so a subject sent with servicio=validar is
				// dropped.
				case ServicioParm.VALIDAR:
					{
						e.XmlRaiz = (baseParm == null) ? "" : baseParm.XmlRaiz;
						e.Recursivo = (baseParm == null) ? false : baseParm.Recursivo;
						e.Compactar = false;
						break;
					}
				// Unlike FIRMANTES and VALIDAR, Compactar is taken from baseParm, defaulting to
				// true.
				case ServicioParm.ELIMINAR:
					{
						e.XmlRaiz = (baseParm == null) ? "" : baseParm.XmlRaiz;
						e.Recursivo = (baseParm == null) ? false : baseParm.Recursivo;
						e.Subject = (baseParm == null) ? "" : baseParm.Subject;
						e.Compactar = (baseParm == null) ? true : baseParm.Compactar;
						break;
					}
			}
			return e;
		}

		/// <summary>
		/// Builds each service exactly as Of(servicio, baseParm) does, case for case.
		/// </summary>
		public static Parametros OfAdu(ServicioParm servicio, Parametros baseParm = null)
		{
			var e = new Parametros();
			e.Servicio = servicio;
			switch (servicio)
			{
				case ServicioParm.PING:
					{
						e.Accion = AccionParm.AGREGAR;
						e.XmlRaiz = null; // que use el default
						e.RefId = null; // que use el default
						e.Compactar = false;
						e.Unica = false;
						e.Subject = null; // que use el default
						e.Recursivo = false;
						break;
					}
				case ServicioParm.FIRMAR:
					{
						e.Accion = (baseParm == null) ? AccionParm.AGREGAR : baseParm.Accion;
						e.XmlRaiz = (baseParm == null) ? "" : baseParm.XmlRaiz;
						e.RefId = (baseParm == null) ? "" : baseParm.RefId;
						e.Compactar = (baseParm == null) ? true : baseParm.Compactar;
						e.Unica = (baseParm == null) ? true : baseParm.Unica;
						e.Subject = (baseParm == null) ? "" : baseParm.Subject;
						e.Recursivo = false;
						break;
					}
				case ServicioParm.FIRMAR_ADU:
					{
						e.Accion = (baseParm == null) ? AccionParm.AGREGAR : baseParm.Accion;
						e.XmlRaiz = (baseParm == null) ? "" : baseParm.XmlRaiz;
						e.RefId = (baseParm == null) ? "" : baseParm.RefId;
						e.Compactar = (baseParm == null) ? true : baseParm.Compactar;
						e.Unica = (baseParm == null) ? true : baseParm.Unica;
						e.Subject = (baseParm == null) ? "" : baseParm.Subject;
						e.Recursivo = false;
						break;
					}
				case ServicioParm.FIRMANTES:
					{
						e.XmlRaiz = (baseParm == null) ? "" : baseParm.XmlRaiz;
						e.Recursivo = (baseParm == null) ? false : baseParm.Recursivo;
						e.Subject = (baseParm == null) ? "" : baseParm.Subject;
						e.Compactar = false;
						break;
					}
				case ServicioParm.VALIDAR:
					{
						e.XmlRaiz = (baseParm == null) ? "" : baseParm.XmlRaiz;
						e.Recursivo = (baseParm == null) ? false : baseParm.Recursivo;
						e.Compactar = false;
						break;
					}
				case ServicioParm.ELIMINAR:
					{
						e.XmlRaiz = (baseParm == null) ? "" : baseParm.XmlRaiz;
						e.Recursivo = (baseParm == null) ? false : baseParm.Recursivo;
						e.Subject = (baseParm == null) ? "" : baseParm.Subject;
						e.Compactar = (baseParm == null) ? true : baseParm.Compactar;
						break;
					}
			}
			return e;
		}

		/// <summary>
		/// FIRMAR defaults: empty strings, Accion AGREGAR, Compactar and Unica true, Recursivo
		/// false.
		/// </summary>
		public static Parametros Of()
		{
			return Of(ServicioParm.FIRMAR, null);
		}

		/// <summary>
		/// Same field values as Of() apart from the service, FIRMAR_ADU.
		/// </summary>
		public static Parametros OfAdu()
		{
			return Of(ServicioParm.FIRMAR_ADU, null);
		}

		public static Parametros Of(String headerValue)
		{
			// A missing header means FIRMAR with defaults, whereas a header that names no service
			// gives PING.
			if (headerValue == null)
			{
				return Of();
			}
			// The FIRMAR defaults are those of every service for the fields it reads, so a field
			// the header leaves out keeps its default; the service stays PING until one is named.
			var parm = Of();
			parm.Servicio = ServicioParm.PING;
			// Example: "servicio=firmar|compactar=false" yields FIRMAR with Compactar false and
			// Unica at its default true.
			foreach (var par in headerValue.Split('|'))
			{
				var attrs = new string[2];
				// Only the first '=' splits the pair, so "subject=CN=Foo" gives key subject and
				// value "CN=Foo"; values cannot contain '|'.
				var posicion = par.IndexOf('=');
				// Skips "=x" (empty key), "clave=" (nothing after '=') and pairs with no '=' at
				// all. A later duplicate key overwrites an earlier one.
				if (posicion > 0 && posicion + 1 < par.Length)
				{
					attrs[0] = par.Substring(0, posicion).Trim().ToLower();
					attrs[1] = par.Substring(posicion + 1).Trim();
					switch (attrs[0])
					{
						case "servicio":
							parm.Servicio = ToServicio(attrs[1]);
							break;
						case "accion":
							parm.Accion = ToAccion(attrs[1]);
							break;
						case "xml-raiz":
							parm.XmlRaiz = (attrs[1] == null) ? null : attrs[1].Trim();
							break;
						case "ref-id":
							parm.RefId = (attrs[1] == null) ? null : attrs[1].Trim();
							break;
						case "compactar":
						{
							if (attrs[1] != null)
							{
								Boolean compactar;
								// Boolean.TryParse accepts only true or false, in any case, so "1"
								// or "si" leaves the default in place.
								if (Boolean.TryParse(attrs[1], out compactar))
								{
									parm.Compactar = compactar;
								}
							}
							break;
						}
						case "subject":
							parm.Subject = (attrs[1] == null) ? null : attrs[1].Trim();
							break;
						case "unica":
						{
							if (attrs[1] != null)
							{
								Boolean unica;
								if (Boolean.TryParse(attrs[1], out unica))
								{
									parm.Unica = unica;
								}
							}
							break;
						}
						case "recursivo":
						{
							if (attrs[1] != null)
							{
								Boolean recursivo;
								if (Boolean.TryParse(attrs[1], out recursivo))
								{
									parm.Recursivo = recursivo;
								}
							}
							break;
						}
					}
				}
			}
			// The rebuild filters fields by service: "servicio=firmantes|ref-id=7" returns RefId
			// null, because FIRMANTES does not copy it.
			return Of(parm.Servicio, parm);
		}

		/// <summary>
		/// For a non-null header this gives the same result as Of(String), because the service
		/// starts at PING in both; only a null header differs, giving FIRMAR_ADU.
		/// </summary>
		public static Parametros OfAdu(String headerValue)
		{
			if (headerValue == null)
			{
				return OfAdu();
			}
			var parm = OfAdu();
			parm.Servicio = ServicioParm.PING;
			foreach (var par in headerValue.Split('|'))
			{
				var attrs = new string[2];
				var posicion = par.IndexOf('=');
				if (posicion > 0 && posicion + 1 < par.Length)
				{
					attrs[0] = par.Substring(0, posicion).Trim().ToLower();
					attrs[1] = par.Substring(posicion + 1).Trim();
					switch (attrs[0])
					{
						case "servicio":
							parm.Servicio = ToServicio(attrs[1]);
							break;
						case "accion":
							parm.Accion = ToAccion(attrs[1]);
							break;
						case "xml-raiz":
							parm.XmlRaiz = (attrs[1] == null) ? null : attrs[1].Trim();
							break;
						case "ref-id":
							parm.RefId = (attrs[1] == null) ? null : attrs[1].Trim();
							break;
						case "compactar":
						{
							if (attrs[1] != null)
							{
								Boolean compactar;
								if (Boolean.TryParse(attrs[1], out compactar))
								{
									parm.Compactar = compactar;
								}
							}
							break;
						}
						case "subject":
							parm.Subject = (attrs[1] == null) ? null : attrs[1].Trim();
							break;
						case "unica":
						{
							if (attrs[1] != null)
							{
								Boolean unica;
								if (Boolean.TryParse(attrs[1], out unica))
								{
									parm.Unica = unica;
								}
							}
							break;
						}
						case "recursivo":
						{
							if (attrs[1] != null)
							{
								Boolean recursivo;
								if (Boolean.TryParse(attrs[1], out recursivo))
								{
									parm.Recursivo = recursivo;
								}
							}
							break;
						}
					}
				}
			}
			return OfAdu(parm.Servicio, parm);
		}
	}
}
