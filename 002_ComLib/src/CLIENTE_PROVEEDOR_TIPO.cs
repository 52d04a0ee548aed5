/*
 * Classifies a party as customer (1), both (2) or supplier (3).
 */
namespace ComLib
{
    public enum CLIENTE_PROVEEDOR_TIPO
    {
        CLIENTE = 1,
        CLIENTE_PROVEEDOR = 2,
        PROVEEDOR = 3
    }
}
