using Newtonsoft.Json;

namespace OpenApiClientLib.Models
{
    /// <summary>
    /// Uic is read from the JSON field "Identifier", and Required.Always makes Newtonsoft throw if
    /// that field is missing or null.
    /// </summary>
    public sealed class Instruments
    {
        /// <summary>
        /// Gets or Sets Symbol
        /// </summary>
        public string Symbol { get; set; }

        /// <summary>
        /// Gets or Sets AssetType
        /// </summary>
        public string AssetType { get; set; }

        /// <summary>
        /// Gets or Sets Uic
        /// </summary>
        [JsonProperty("Identifier", Required = Required.Always)]
        public int Uic { get; set; }

        /// <summary>
        /// Gets or Sets Description
        /// </summary>
        public string Description { get; set; }
    }
}
