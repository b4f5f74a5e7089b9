/*
 * Carries three string keys that select the client, account group and account for a balance
 * request.
 */
namespace OpenApiClientLib.Models.AccountBalance
{
    public class BalanceRequest
    {
        public string ClientKey { get; set; }
        public string AccountGroupKey { get; set; }
        public string AccountKey { get; set; }
    }
}
