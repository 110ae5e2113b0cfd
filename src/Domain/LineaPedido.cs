/*
 * One element of Pedido.lineas, with an int cantidad and a bool exento.
 */
namespace TelleTo.Domain
{
    public class LineaPedido
    {
        public string artCod { get; set; }
        public string nombre { get; set; }
        public int cantidad { get; set; }
        public bool exento { get; set; }
    }
}
