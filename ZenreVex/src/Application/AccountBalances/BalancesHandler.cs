/*
 * Keeps the fixed list of account balance field names and fetches balances through the injected
 * API client's portfolio service, either for a given account id or without one.
 */
using OpenApiClientLib.Models.AccountBalance;
using System.Threading.Tasks;
using OpenApiClientLib.Application;
using Microsoft.Practices.Unity;

namespace ZenreVex.Application.AccountBalances
{
    public class BalancesHandler
    {
        public int HeadersCount => _accountBalanceHeaders.Length;

        /// <summary>
        /// The order here sets the column order in the worksheet writer; there are 19 names, which
        /// must match its AccountBalancesHeadersCount.
        /// </summary>
        private readonly string[] _accountBalanceHeaders = new[] {
            "CalculationReliability", "CashBalance",
            "CostToClosePositions", "Currency", "CurrencyDecimals",
            "MarginAvailableForTrading", "MarginCollateralNotAvailable",
            "MarginExposureCoveragePct", "MarginNetExposure",
            "MarginUsedByCurrentPositions", "MarginUtilizationPct",
            "NetPositionsCount", "NonMarginPositionsValue", "OrdersCount",
            "OtherCollateral", "TotalValue", "TransactionsNotBooked",
            "UnrealizedMarginProfitLoss", "UnrealizedPositionsValue"
        };
        /// <summary>
        /// Resolved when the handler is built, so the container must already be set up by then.
        /// </summary>
        private ApiClient apiClient = DIEngine.Container.Resolve<ApiClient>();

        public async Task<BalanceResponse> GetAccountBalances(string accountId)
        {
            return await apiClient.PortfolioService.GetBalances(accountId);
        }

        public async Task<BalanceResponse> GetAccountBalances()
        {
            return await apiClient.PortfolioService.GetBalances();
        }
        public string[] GetAccountBalancesPropertyNames()
        {
            // Returns the field itself rather than a copy, so any change a caller makes is seen by
            // every user.
            return _accountBalanceHeaders;
        }
    }
}
