/*
 * Product kinds: plain product (1), package (2) or service (3).
 */
namespace ComLib
{
    public enum PRODUCTO_TIPO
    {
        PRODUCTO = 1,
        PAQUETE = 2,
        SERVICIO = 3
    }
}
