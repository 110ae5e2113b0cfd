/*
 * Client record returned by getClientbyId, getActiveClients and syncClients and serialized to JSON
 * by property name. Strings start as null, numbers as zero and Activo as false, so any field the
 * filling code skips reaches the caller with those values.
 */
namespace TelleTo.Domain
{
    public class ClientSync
    {
        public string ExternalId { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public string Direccion { get; set; }
        public string NombreFantasia { get; set; }
        public string Telefono { get; set; }
        public string NivelPrecio { get; set; }
        public string Agentes { get; set; }
        public decimal LimiteCredito { get; set; }
        public decimal Descuento { get; set; }
        public decimal Comision { get; set; }
        public decimal Transporte { get; set; }
        public int Agente { get; set; }
        public int Plazo { get; set; }
        public bool Activo { get; set; }
    }
}
