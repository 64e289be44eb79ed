namespace MelsaRio
{
    /// <summary>
    /// What signing does with the signatures already in the document, named by "accion".
    /// </summary>
    public enum AccionParm
    {
        AGREGAR,
        REEMPLAZAR,
        CON_HUELLA_DIGITAL
    }
}
