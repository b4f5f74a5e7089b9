namespace OpenApiClientLib.Models.Price
{
    /// <summary>
    /// How a price is shown: with all its decimals, as fractions or with a special format.
    /// </summary>
    public enum PriceDisplayFormatType { Normal, AllDecimals, Fractions, ModernFractions, Percentage }

    /// <summary>
    /// A hint on how the instrument is shown.
    /// </summary>
    public enum DisplayHintType { None, Continuous, PreciousMetal }
}
