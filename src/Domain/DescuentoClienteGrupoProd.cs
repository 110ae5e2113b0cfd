/*
 * Pairs an IdCliente and an IdGrupo with one decimal Descuento.
 */
namespace TelleTo.Domain
{
    public class DescuentoClienteGrupoProd
    {
        public string IdCliente { get; set; }
        public string IdGrupo { get; set; }
        public decimal Descuento { get; set; }
    }
}
