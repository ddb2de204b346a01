using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using App.Text;
using HistoryApi.Models;
using MessagePack;
using NLog;

namespace Composition
{
    /// <summary>
    /// The master list, and the mapping of a host ticker through its master record: ResolveSymbol
    /// gives the live feed's name, ExtensionSymbol the history requests' name, and a ticker without a
    /// record stands for itself.
    /// </summary>
    internal class HistoryClient : IMasterController
    {
        /// <summary>
        /// Records of this exchange are asked for by expiry and underlying.
        /// </summary>
        private const byte EuronextExchangeId = 3;

        private readonly ILogger logger = LogManager.GetCurrentClassLogger();
        private readonly HttpClient httpClient = new HttpClient();
        private List<MasterRecord> records = new List<MasterRecord>();
        private bool loaded;

        public async Task<bool> MasterExpiry(bool reload)
        {
            if (loaded && !reload)
                return true;
            try
            {
                var bytes = await httpClient.GetByteArrayAsync(RemoteSettings.CultureUrl + StringTable.GetString169()).ConfigureAwait(false);
                records = MessagePackSerializer.Deserialize<List<MasterRecord>>(bytes);
                loaded = true;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }

            return loaded;
        }

        public List<MasterRecord> MasterExpiry() => records;

        internal MasterRecord GetMarketData(string symbol, out bool isEuronext)
        {
            var record = records.FirstOrDefault(r => r.Ticker == symbol);
            isEuronext = record?.ExchangeId == EuronextExchangeId;
            return record;
        }

        internal string ResolveSymbol(string ticker) => GetMarketData(ticker, out _)?.CurrentTicker ?? ticker;

        internal string ExtensionSymbol(string ticker) => GetMarketData(ticker, out _)?.AltTicker ?? ticker;
    }
}
