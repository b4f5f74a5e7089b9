using System.Configuration;
using System.Reflection;
using System.Xml;

namespace ZenreVex.SectionHandlers
{
    /// <summary>
    /// Which fields a sheet section shows for an asset type, from the configuration section
    /// "marketData": &lt;hide section="SubscribePrices" assetType="Stock" fields="Spread,NetChange"/&gt;.
    /// </summary>
    public class MarketData : IConfigurationSectionHandler
    {
        public object Create(object parent, object configContext, XmlNode section) => section;

        /// <summary>
        /// A copy of dto with the fields hidden for this section and asset type cleared.
        /// </summary>
        public T Filter<T>(T dto, string section, string assetType)
        {
            var copy = (T)typeof(object).GetMethod("MemberwiseClone", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(dto, null);
            var rules = (ConfigurationManager.GetSection("marketData") as XmlNode)?.SelectNodes("hide");
            if (rules == null) return copy;
            foreach (XmlNode rule in rules)
            {
                if (rule.Attributes["section"]?.Value != section || rule.Attributes["assetType"]?.Value != assetType) continue;
                foreach (var field in rule.Attributes["fields"].Value.Split(','))
                    typeof(T).GetProperty(field.Trim())?.SetValue(copy, null);
            }
            return copy;
        }
    }
}
