/*
 * One line of ComprasDTO.LineasCompra. No reference ties it to its CompraDTO header; only the
 * repeated Documento, Proveedor and Moneda values do. Amounts are plain decimals, and nothing here
 * derives Subtotal from the others.
 */
namespace TelleTo.Domain
{
    public class DetalleCompraDTO
    {
        public string Documento { get; set; }
        public string Sku { get; set; }
        public string Proveedor { get; set; }
        public string Moneda { get; set; }
        public int NumeroLinea { get; set; }
        public decimal CantidadPedida { get; set; }
        public decimal CantidadRecibida { get; set; }
        public decimal Costo { get; set; }
        public decimal Precio { get; set; }
        public decimal Impuesto { get; set; }
        public decimal Descuento { get; set; }
        public decimal Subtotal { get; set; }
    }
}
