/*
 * Returned by getDescuentoEspecial; its lower-case property names become the JSON keys as they
 * stand.
 */
namespace TelleTo.Domain
{
    public class DescuentosPorProducto
    {
        public string id { get; set; }
        public decimal descuento { get; set; }
        public decimal descuentoMaestroAsignado { get; set; }
    }
}
