/*
 * Has no members, so each getPerfilCredito element serializes as an empty JSON object.
 */
namespace TelleTo.Domain
{
    public class PerfilCreditoJson
    {
    }
}
