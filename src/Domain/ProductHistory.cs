/*
 * Element of the getProductHistory reply: an invoice date and code with the line's Sku,
 * Descripcion, Cantidad and double PrecioUnit.
 */
using System;

namespace TelleTo.Domain
{
    public class ProductHistory
    {
        public DateTime FechaFact { get; set; }
        public string CodigoFact { get; set; }
        public string Sku { get; set; }
        public string Descripcion { get; set; }
        public int Cantidad { get; set; }
        public double PrecioUnit { get; set; }
    }
}
