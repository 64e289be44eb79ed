namespace MelsaRio
{
    /// <summary>
    /// The service a request asks for, named by "servicio" in the parameters header.
    /// </summary>
    public enum ServicioParm
    {
        PING,
        FIRMAR,
        FIRMAR_ADU,
        FIRMANTES,
        VALIDAR,
        ELIMINAR
    }
}
