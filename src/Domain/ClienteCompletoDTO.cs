/*
 * A settable record with a client Nombre, three int codes and three decimal amounts, none derived
 * from the others.
 */
namespace TelleTo.Domain
{
    public class ClienteCompletoDTO
    {
        public string Nombre { get; set; }
        public int Plazo { get; set; }
        public int IdListaPrecio { get; set; }
        public int IdZona { get; set; }
        public decimal Descuento { get; set; }
        public decimal SaldoColones { get; set; }
        public decimal LimiteColones { get; set; }
    }
}
