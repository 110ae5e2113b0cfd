/*
 * Reply of getLimiteCredito: a Cliente string and five decimals, none of them computed from the
 * others here.
 */
namespace TelleTo.Domain
{
    public class LimiteCreditoJSON
    {
        public string Cliente { get; set; }
        public decimal Disponible { get; set; }
        public decimal Limite { get; set; }
        public decimal Abonado { get; set; }
        public decimal Total { get; set; }
        public decimal TotalPendiente { get; set; }
    }
}
