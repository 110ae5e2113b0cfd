/*
 * Element of the getUnidadesMedida reply: an int idPresentacion with its Descripcion.
 */
namespace TelleTo.Domain
{
    public class UnidadMedida
    {
        public int idPresentacion { get; set; }
        public string Descripcion { get; set; }
    }
}
