/*
 * Agent kinds with fixed numeric values 1 to 3: sales, sales-and-collection, collection.
 */
namespace ComLib
{
    public enum AGENTE_TIPO
    {
        VENTA = 1,
        VENTA_COBRO =2,
        COBRO = 3
    }
}
