/*
 * Links one IdExoneracion to one IdArticulo with its own decimal percentage.
 */
namespace TelleTo.Domain
{
    public class DecretoDetalleProducto
    {
        public string IdExoneracion { get; set; }
        public string IdArticulo { get; set; }
        public decimal PorcentageGeneralExo { get; set; }
    }
}
