/*
 * A plain settable record holding a Documento string and five decimal amounts, with no checks or
 * derived values, so unset fields stay null or zero.
 */
namespace TelleTo.Domain
{
    public class CabeceraPedidoLorleno
    {
        public string Documento { get; set; }
        public decimal DescuentoExento { get; set; }
        public decimal DescuentoGravado { get; set; }
        public decimal MontoExento { get; set; }
        public decimal MontoGravado { get; set; }
        public decimal ImpVenta { get; set; }
    }
}
