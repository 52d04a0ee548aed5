/*
 * Log entry outcome codes: success is 200, error is 400.
 */
namespace ComLib
{
    public enum BITACORA_TIPO
    {
        EXITO = 200,
        ERROR = 400
    }
}
