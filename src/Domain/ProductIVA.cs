/*
 * Mutable data holder with three decimal values and a string IdGrupo, without validation.
 */
namespace TelleTo.Domain
{
    public class ProductIVA
    {
        public decimal Precio { get; set; }
        public decimal Descuento { get; set; }
        public decimal Impuesto { get; set; }
        public string IdGrupo { get; set; }
    }
}
