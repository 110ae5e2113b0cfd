/*
 * A settable header keyed by IdExoneracion and IdCliente, with one percentage, two flags and two
 * dates; unset flags are false and unset dates are DateTime.MinValue.
 */
using System;

namespace TelleTo.Domain
{
    public class DecretoExoneracionCabecera
    {
        public string IdExoneracion { get; set; }
        public string IdCliente { get; set; }
        public decimal PorcentageGeneralExo { get; set; }
        public bool TieneVigencia { get; set; }
        public bool TodosArticulos { get; set; }
        public DateTime FechaEmisionExo { get; set; }
        public DateTime FechaVence { get; set; }
    }
}
