using System.Collections.Generic;

namespace MelsaRio
{
    /// <summary>
    /// Signs, validates, lists and removes the signatures of a document.
    /// </summary>
    interface IFirmador<TDocumento, TFirmante>
    {
        TDocumento Firmar(TDocumento documento, Parametros parametros);

        TDocumento Firmar_adu(TDocumento documento, Parametros parametros);

        bool ValidarFirmas(TDocumento documento, Parametros parametros);

        List<TFirmante> GetFirmantes(TDocumento documento, Parametros parametros);

        TDocumento EliminarFirmas(TDocumento documento, Parametros parametros);
    }
}
