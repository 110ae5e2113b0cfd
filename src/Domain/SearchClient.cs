/*
 * Element of the customSearchClients reply. Its Id is a string, and it adds Currency and
 * CurrencySymbol to credit fields that ClientSync also carries under the same names.
 */
namespace TelleTo.Domain
{
    public class SearchClient
    {
        public string Id { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public string NivelPrecio { get; set; }
        public string Telefono { get; set; }
        public string Currency { get; set; }
        public string CurrencySymbol { get; set; }
        public decimal LimiteCredito { get; set; }
        public decimal Descuento { get; set; }
        public int Agente { get; set; }
        public int Plazo { get; set; }
    }
}
