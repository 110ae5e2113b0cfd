/*
 * Element of the getOrderItems reply. Diference is a stored value, and nothing here computes it
 * from SoldPrice and CurrentPrice.
 */
namespace TelleTo.Domain
{
    public class OrderItemJSON
    {
        public int Id { get; set; }
        public int Quantity { get; set; }
        public string Name { get; set; }
        public string Sku { get; set; }
        public decimal Total { get; set; }
        public decimal SoldPrice { get; set; }
        public decimal Diference { get; set; }
        public decimal CurrentPrice { get; set; }
    }
}
