/*
 * One header row of ComprasDTO.Compras, which getCompras returns. It carries a Fecha and a
 * TipoCambio beside its decimal amounts, and nothing here checks or derives them, so an unset
 * Fecha is DateTime.MinValue.
 */
using System;

namespace TelleTo.Domain
{
    public class CompraDTO
    {
        public string Documento { get; set; }
        public string Proveedor { get; set; }
        public string OrdenCompra { get; set; }
        public string Moneda { get; set; }
        public string Comentarios { get; set; }
        public DateTime Fecha { get; set; }
        public decimal DescuentoExento { get; set; }
        public decimal DescuentoGravado { get; set; }
        public decimal MontoExento { get; set; }
        public decimal MontoGravado { get; set; }
        public decimal Impuesto { get; set; }
        public decimal TipoCambio { get; set; }
    }
}
