/*
 * Two enums: address kind (fiscal or shipping) and its owning catalog.
 */
namespace ComLib
{
    public enum DIRECCION_TIPO
    {
        FISCAL = 0,
        ENVIO = 1
    }

    public enum DIRECCION_TIPO_CATALOGO
    {
        CLIENTE = 1,
        PROVEEDOR = 2,
        DOCUMENTO = 3,
        EMPRESA = 4
    }
}
