/*
 * Product record from getProductChanges, getProduct and getActiveCatalog. Unlike Productos, Exento
 * is a bool and idPresentacion is a string, so copying between the two types needs both converted.
 */
namespace TelleTo.Domain
{
    public class ProductosSync
    {
        public string Codigo { get; set; }
        public string Nombre { get; set; }
        public string CodigoBarras { get; set; }
        public string idPresentacion { get; set; }
        public int Cantidad { get; set; }
        public int OrdenMinima { get; set; }
        public int CantidadMinDesc { get; set; }
        public decimal PrecioAnterior { get; set; }
        public decimal PrecioActual { get; set; }
        public decimal PrecioCosto { get; set; }
        public decimal DescuentoCantidad { get; set; }
        public bool Exento { get; set; }
    }
}
