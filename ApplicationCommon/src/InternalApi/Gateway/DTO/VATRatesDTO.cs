using System;
using System.Collections.Generic;

namespace ApplicationCommon.InternalApi.Gateway.DTO
{
    /// <summary>
    /// The VAT rates of a client, each with the date it applies from.
    /// </summary>
    public class VATRatesDTO
    {
        public List<VATRate> VATRates { get; set; } = new List<VATRate>();

        public class VATRate
        {
            public int VAT_ID { get; set; }
            /// <summary>
            /// The number of the rate in the fiscal printer.
            /// </summary>
            public int VAT_Nr { get; set; }
            public string VAT_Symbol { get; set; }
            public decimal VAT_Procent { get; set; }
            public DateTime VAT_DataOd { get; set; }
            public bool VAT_CzyZwolniona { get; set; }
            public bool VAT_CzyNiePodlega { get; set; }
        }
    }
}
