using System.Collections.Generic;
using System.Threading.Tasks;
using HistoryApi.Models;

namespace Composition
{
    internal interface IMasterController
    {
        /// <summary>
        /// Loads the master list from the market-data server, unless it is loaded and no reload is
        /// asked for; answers whether it is loaded.
        /// </summary>
        Task<bool> MasterExpiry(bool reload);

        List<MasterRecord> MasterExpiry();
    }
}
