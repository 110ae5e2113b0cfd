/*
 * Pairs the header list and the line list that getCompras returns; either list is null until set.
 */
using System.Collections.Generic;

namespace TelleTo.Domain
{
    public class ComprasDTO
    {
        public List<CompraDTO> Compras { get; set; }
        public List<DetalleCompraDTO> LineasCompra { get; set; }
    }
}
