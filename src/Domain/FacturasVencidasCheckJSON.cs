/*
 * Reply of checkFacturasVencidas; its lower-case property names are the JSON keys as written.
 */
namespace TelleTo.Domain
{
    public class FacturasVencidasCheckJSON
    {
        public bool facturasVencidas { get; set; }
        public string documento { get; set; }
        public int plazo { get; set; }
        public int diasVencida { get; set; }
    }
}
