/*
 * Element of the getLineasFactura reply; here Exento is a string rather than a bool, and both
 * prices are double.
 */
namespace TelleTo.Domain
{
    public class LineaFactura
    {
        public int Id { get; set; }
        public int Cantidad { get; set; }
        public string Descripcion { get; set; }
        public string Exento { get; set; }
        public string Sku { get; set; }
        public double PrecioUnit { get; set; }
        public double TotalLinea { get; set; }
    }
}
