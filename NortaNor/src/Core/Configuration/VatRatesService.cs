/*
 * Supplies VAT rates from the hotel internal API and reports whether tomorrow's rates will differ
 * from today's. The rates are cached for one calendar day in static fields that all instances
 * share. GetVatRates reuses the cached list when it was fetched today and otherwise fetches again,
 * and it builds a new DataSet from the list on every call. IsVatRatesWillBeChangedTomorow keys its
 * answer to tomorrow's date. When no answer is stored for that date, it fetches the rates and
 * compares them, as DataSet XML, with GetVatRates' result. The private request methods log fetch
 * failures and report them as false.
 */
using ApplicationCommon.InternalApi.Gateway.DTO;
using ApplicationCommon.InternalApi.HotelOnline;
using ApplicationCommon.StarterConfiguration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using NLog;
using RabbitMQCommunication.Commands;
using RabbitMQCommunication.Common;
using RabbitMQCommunication.DTOs;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace NortaNor.Core.Configuration
{
    public class VatRatesService
    {

        /// <summary>
        /// Static, so every instance shares one cache; Key is the day the list was fetched and
        /// Value is the list, null until the first fetch.
        /// </summary>
        private static KeyValuePair<DateTime, List<VATRatesDTO.VATRate>> _vats;
        /// <summary>
        /// Key is the date the answer applies to, which is tomorrow at the time of the check; Value
        /// stays null until a comparison has been made.
        /// </summary>
        private static KeyValuePair<DateTime, bool?> _isTomoroVatsWillChange;

        private readonly StarterConfigurationService _starterConfigurationService;
        private readonly HotelOnlineInternalApiClient _internalApiClient;
        private readonly NLog.ILogger _logger;

        public VatRatesService(StarterConfigurationService starterConfigurationService, HotelOnlineInternalApiClient internalApiClient, NLog.ILogger logger)
        {
            _starterConfigurationService = starterConfigurationService ?? throw new ArgumentNullException(nameof(starterConfigurationService));
            _internalApiClient = internalApiClient;
            _logger = logger;
        }

        /// <summary>
        /// Fetches the rates, records whether they differ from the rates in use today and refreshes
        /// the daily cache. It returns false when the client configuration is missing or
        /// incomplete. Exceptions are logged and turned into false rather than rethrown.
        /// </summary>
        private async Task<bool> sendIsVatAboutToChangeTomorowReuest()
        {
            try
            {
                ClientConfiguration? clientConfiguration = _starterConfigurationService.GetClientConfiguration();
                if (clientConfiguration is not null && clientConfiguration.AreDefinded())
                {
                    // The API token is refreshed before each rates request.
                    _internalApiClient.UpdateClientApiToken();
                    var vatRates = await _internalApiClient.GetVatRatesAsync(clientConfiguration.ClientToken);
                    // The fetched list is turned into the same DataSet layout that GetVatRates
                    // returns, so that the two XML strings can be compared.
                    var existingVatRates = GenerateDataset(vatRates.VATRates);
                    // The fetched rates are compared by content with the rates in use today, before
                    // the cache takes the fetched ones.
                    _isTomoroVatsWillChange = new KeyValuePair<DateTime, bool?>(DateTime.Now.Date.AddDays(1).Date, existingVatRates.GetXml() != (await this.GetVatRates()).GetXml());
                    // The cache is replaced only after the comparison, so the awaited GetVatRates
                    // above sees the previous list. If that list is not from today, GetVatRates
                    // first fetches again.
                    _vats = new KeyValuePair<DateTime, List<VATRatesDTO.VATRate>>(DateTime.Now.Date, vatRates.VATRates);
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Refreshes only the daily rate cache. It uses the same configuration check, token refresh
        /// and error handling as the method above, but makes no comparison.
        /// </summary>
        private async Task<bool> sendVatRatesGetRequst()
        {
            try
            {

                ClientConfiguration? clientConfiguration = _starterConfigurationService.GetClientConfiguration();
                if (clientConfiguration is not null && clientConfiguration.AreDefinded())
                {
                    _internalApiClient.UpdateClientApiToken();
                    var vatRates = await _internalApiClient.GetVatRatesAsync(clientConfiguration.ClientToken);
                    _vats = new KeyValuePair<DateTime, List<VATRatesDTO.VATRate>>(DateTime.Now.Date, vatRates.VATRates);
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Builds a one-table DataSet whose table is named "VAT", with one row per rate in list
        /// order. An empty list yields the table with its columns and no rows. Columns are added
        /// without a type, so they hold string values.
        /// </summary>
        private static DataSet GenerateDataset(List<VATRatesDTO.VATRate> vATRates)
        {
            DataSet vatsDataSet = new();

            DataTable dt = new("VAT");
            dt.Columns.Add("VAT_ID");
            dt.Columns.Add("VAT_Nr");
            dt.Columns.Add("VAT_Symbol");
            dt.Columns.Add("VAT_Procent");
            dt.Columns.Add("VAT_DataOd");
            dt.Columns.Add("VAT_CzyZwolniona");
            dt.Columns.Add("VAT_CzyNiePodlega");
            dt.Columns.Add("VAT_CzyStawkaDlaRolnika");

            foreach (var vat in vATRates)
            {
                var row = dt.NewRow();
                row["VAT_ID"] = vat.VAT_ID;
                row["VAT_Nr"] = vat.VAT_Nr;
                row["VAT_Symbol"] = vat.VAT_Symbol;
                row["VAT_Procent"] = vat.VAT_Procent;
                row["VAT_DataOd"] = vat.VAT_DataOd;
                row["VAT_CzyZwolniona"] = vat.VAT_CzyZwolniona;
                row["VAT_CzyNiePodlega"] = vat.VAT_CzyNiePodlega;
                // This column is always false, whatever the rate says.
                row["VAT_CzyStawkaDlaRolnika"] = false;
                dt.Rows.Add(row);
            }
            vatsDataSet.Tables.Add(dt);
            return vatsDataSet;
        }

        internal async Task<bool> IsVatRatesWillBeChangedTomorow()
        {
            // The stored answer is reused only when its key equals tomorrow's date and it has a
            // value; otherwise a new check runs.
            if (_isTomoroVatsWillChange.Key.Date != DateTime.Now.Date.AddDays(1) || !_isTomoroVatsWillChange.Value.HasValue ) {
                // If the request fails, the left operand is true and short-circuits, so a failed
                // check reports a change. On success the freshly stored answer is returned.
                // Example: configuration missing, so the request returns false and the result is
                // true.
                return !await sendIsVatAboutToChangeTomorowReuest() || _isTomoroVatsWillChange.Value.Value;
            }

             return _isTomoroVatsWillChange.Value.Value;
        }
        internal async Task<DataSet> GetVatRates()
        {
            // A cache from an earlier day, or one never filled, triggers a fetch.
            if (_vats.Key.Date != DateTime.Now.Date || _vats.Value == null)
            {
                if (await sendVatRatesGetRequst()) { 
                    return GenerateDataset(_vats.Value);
                }
                else {
                    // A failed fetch surfaces here as an exception, while the private request
                    // methods only return false.
                    throw new Exception("nie udało się pobrać Stawek Vat");
                }
            }
            return GenerateDataset(_vats.Value);
        }
    }
}
