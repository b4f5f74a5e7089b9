using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace OpenApiClientLib.Models.RefData
{
    /// <summary>
    /// The items of a reference-data reply: its Data list, or the reply itself when it is one object.
    /// </summary>
    public class RefDataResponse
    {
        public List<JToken> Data { get; set; }
    }
}
