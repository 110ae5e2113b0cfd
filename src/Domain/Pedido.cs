/*
 * An order with its LineaPedido lines; lineas stays null until assigned, so it must be created
 * before lines are added.
 */
using System.Collections.Generic;

namespace TelleTo.Domain
{
    public class Pedido
    {
        public int agente { get; set; }
        public string cliCod { get; set; }
        public string observaciones { get; set; }
        public string consecutivo { get; set; }
        public List<LineaPedido> lineas { get; set; }
    }
}
