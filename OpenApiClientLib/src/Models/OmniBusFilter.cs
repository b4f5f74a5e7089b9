namespace OpenApiClientLib.Models
{
    /// <summary>
    /// This is filter model to set omni bus dimension.
    /// </summary>
    public class OmniBusFilter
    {
        /// <summary>
        /// Account key. More info: Glossary.
        /// </summary>
        public string? AccountKey { get; set; }

        /// <summary>
        /// Account group key. More info: Glossary.
        /// </summary>
        public string? AccountGroupKey { get; set; }

        /// <summary>
        /// Client key. More info: Glossary.
        /// </summary>
        public string? ClientKey { get; set; }
    }
}
