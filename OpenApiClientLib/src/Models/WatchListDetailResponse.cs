/*
 * Models a watchlist's details: its name, id, asset types and instruments, each instrument giving
 * its Uic, asset types and display order.
 */
using System.Collections.Generic;
using OpenApiClientLib.Enum;

namespace OpenApiClientLib.Models
{
    public class WatchListDetailResponse
    {
        public IEnumerable<WatchlistInstrumentInfo> Instruments { get; set; }
        public IEnumerable<string> AssetTypese { get; set; }
        public string Name { get; set; }
        public int WatchlistId { get; set; }
    }

    /// <summary>
    /// One entry per instrument in the watchlist.
    /// </summary>
    public class WatchlistInstrumentInfo
    {
        public List<string> AssetTypes { get; set; }
        public int DisplayOrder { get; set; }
        public int Uic { get; set; }
    }
}
