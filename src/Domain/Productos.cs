/*
 * Product row used by customSearch, getPrecioArticulo, getBestSellers, getOfflineCatalog and
 * getFullCatalogPricesByCustomer; Exento is a string here, and the amounts are decimal.
 */
namespace TelleTo.Domain
{
    public class Productos
    {
        public string Name { get; set; }
        public string Sku { get; set; }
        public string Exento { get; set; }
        public string idGrupo { get; set; }
        public decimal Price { get; set; }
        public decimal Descuento { get; set; }
        public decimal Impuesto { get; set; }
        public int Qty { get; set; }
        public int idPresentacion { get; set; }
    }
}
