/*
 * Stock control modes as distinct bit values 1, 2, 4, 8, 16; none is 0.
 */
namespace ComLib
{
    public enum PRODUCTO_CONTROL_EXISTENCIA
    {
        NINGUNO = 0,
        UNIDADES = 1,
        CARACTERISTICAS = 2,
        SERIES = 4,
        PEDIMENTOS = 8,
        LOTES = 16
    }
}
