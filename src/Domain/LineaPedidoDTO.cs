/*
 * A settable order line with delivery counters and amounts. Quantities are int, so they cannot
 * hold fractions, while money fields are decimal. Every field is an independent setter, so nothing
 * here keeps CantEntrTotal or Total consistent with the other fields.
 */
namespace TelleTo.Domain
{
    public class LineaPedidoDTO
    {
        public string Documento { get; set; }
        public string IdArticulo { get; set; }
        public string NombreArticulo { get; set; }
        public int CantPedida { get; set; }
        public int CantEntregada { get; set; }
        public int CantEntrAnt { get; set; }
        public int CantEntrTotal { get; set; }
        public int IdItem { get; set; }
        public decimal PrecioLista { get; set; }
        public decimal Descuento { get; set; }
        public decimal ImpVenta { get; set; }
        public decimal Total { get; set; }
        public decimal Subtotal { get; set; }
        public decimal TipoCambio { get; set; }
        public bool EXENTO { get; set; }
    }
}
