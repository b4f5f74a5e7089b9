/*
 * Chooses the array-data strategy by URL: a URL containing either listed fragment anywhere gets an
 * index-based strategy that clones the token, and any other URL gets a permutation-based one that
 * uses the original token.
 */
using System.Linq;
using OpenApiClientLib.Contract;

namespace OpenApiClientLib.JsonService
{
    public class StrategyProvider : IStrategyProvider
    {
        private static readonly string[] _indexBasedArrayDataUrls =
        {
            "trade/v1/infoprices/",
            "trade/v1/prices"
        };

        public ArrayDataStrategy GetArrayDataStrategy(string uri)
        {
            if (_indexBasedArrayDataUrls.Any(urlItem => uri.Contains(urlItem)))
            {
                return new IndexBasedArrayDataStrategy(isDataTokenCloned: true);
            }

            return new PermutationBasedArrayDataStrategy(isDataTokenCloned: false);
        }
    }
}
