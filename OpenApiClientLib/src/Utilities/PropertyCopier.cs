/*
 * Copies values from one object onto another without replacing non-null data with nulls. A static
 * method does this generically by reflection. An instance method merges a partial PriceResponse
 * update field by field, creating missing sub-objects on the target. Only the instance method uses
 * the logger.
 */
using Microsoft.AspNet.SignalR.Client.Http;
using OpenApiClientLib.Application;
using OpenApiClientLib.Contract;
using OpenApiClientLib.DTO;
using OpenApiClientLib.Models.Common;
using OpenApiClientLib.Models.Price;
using OpenApiClientLib.ServiceProxy;
using System;
using System.Reflection;

namespace OpenApiClientLib.Utilities
{
    public class PropertyCopier
    {
        public ILogger _logger;

        public PropertyCopier(ILogger logger)
        {
            _logger = logger;
        }
        /// <summary>
        /// Reads public properties of the source's runtime type and writes each value to the first
        /// target property with the same name, a compatible type and a setter. Source properties
        /// with no match are ignored.
        /// </summary>
        public static void CopyPropertyValues(object source, object target)
        {
            var targetProperties = target.GetType().GetProperties();

            foreach (var sourceProperty in source.GetType().GetProperties())
            {
                foreach (var targetProperty in targetProperties)
                {
                    // Name match is case-sensitive. IsAssignableFrom allows, for example, an int
                    // source into an object target, but not int into long.
                    if (targetProperty.Name == sourceProperty.Name &&
                        targetProperty.PropertyType.IsAssignableFrom(sourceProperty.PropertyType) &&
                        targetProperty.CanWrite)
                    {
                        var value = sourceProperty.GetValue(source, new object[] { });
                        // A null value leaves the target property unchanged; the break stops
                        // searching the remaining target properties.
                        if (value == null)
                            break;
                        targetProperty.SetValue(target, value, new object[] { });
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Treats the source as a delta. A group is created on the target only when the source
        /// carries it, and within a group only non-null source fields overwrite.
        /// </summary>
        public void UpdatePriceValues(PriceResponse source, PriceResponse target)
        {
            try
            {
                var sourceDisplayFormat = source.DisplayAndFormat;
                if (sourceDisplayFormat != null)
                {
                    if (target.DisplayAndFormat == null)
                        target.DisplayAndFormat = new InstrumentDisplayAndFormat();

                    // The ?? keeps the existing target value when the update omits it.
                    target.DisplayAndFormat.Decimals = sourceDisplayFormat.Decimals ?? target.DisplayAndFormat.Decimals;
                    // Format is kept when the update omits it.
                    target.DisplayAndFormat.Format = sourceDisplayFormat.Format ?? target.DisplayAndFormat.Format;
                    if (sourceDisplayFormat.Symbol != null)
                        target.DisplayAndFormat.Symbol = sourceDisplayFormat.Symbol;
                }

                var sourceQuote = source.Quote;
                if (sourceQuote != null)
                {
                    if (target.Quote == null)
                        target.Quote = new TradableQuote();

                    // Convert.ToDecimal may throw for values outside decimal's range; the catch
                    // below logs and rethrows.
                    if (sourceQuote.Bid != null)
                        target.Quote.Bid = Convert.ToDecimal(sourceQuote.Bid.Value);
                    if (sourceQuote.Ask != null)
                        target.Quote.Ask = Convert.ToDecimal(sourceQuote.Ask.Value);
                }

                var sourcePriceInfo = source.PriceInfo;
                if (sourcePriceInfo != null)
                {
                    if (target.PriceInfo == null)
                        target.PriceInfo = new PriceInfo();

                    if (sourcePriceInfo.PercentChange != null)
                        target.PriceInfo.PercentChange = Convert.ToDecimal(sourcePriceInfo.PercentChange.Value);
                    if (sourcePriceInfo.NetChange != null)
                        target.PriceInfo.NetChange = Convert.ToDecimal(sourcePriceInfo.NetChange.Value);
                    if (sourcePriceInfo.High != null)
                        target.PriceInfo.High = Convert.ToDecimal(sourcePriceInfo.High.Value);
                    if (sourcePriceInfo.Low != null)
                        target.PriceInfo.Low = Convert.ToDecimal(sourcePriceInfo.Low.Value);
                }

                // A missing timestamp is replaced with the current UTC time, so the target's
                // LastUpdated is always set.
                if (source.LastUpdated == null)
                    target.LastUpdated = DateTime.UtcNow;
                else
                    target.LastUpdated = source.LastUpdated;

            }
            catch (Exception ex)
            {
                // Fields assigned before the failure stay assigned, so the target may be left
                // partly updated when the exception is rethrown.
                _logger.Log(LogLevel.Error, ex.ToString());
                throw;
            }
        }
    }
}
