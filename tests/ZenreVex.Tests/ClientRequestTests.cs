/*
 * Checks which request URLs the client library's services build and what state they keep, without
 * a server. Every service gets the same TableHttp, which records each requested Uri in call order
 * and answers from a table of path suffixes. Each test drives one or more services and then reads
 * Asked by the position of the call that made the request. The helper, logger and context are
 * instance fields, and xUnit builds a new test class instance per test, so recorded requests and
 * bodies never carry over between tests.
 */
using OpenApiClientLib.Application;
using OpenApiClientLib.JsonService;
using OpenApiClientLib.Models.Common;
using OpenApiClientLib.Models.Price;
using OpenApiClientLib.ServiceProxy;
using OpenApiClientLib.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace ZenreVex.Tests
{
    /// <summary>
    /// What the client library's services ask for and keep, through a helper that answers from a
    /// table of paths (404 for any other) instead of a server.
    /// </summary>
    public class ClientRequestTests
    {
        private readonly TableHttp http = new TableHttp();
        private readonly TestLogger logger = new TestLogger();
        /// <summary>
        /// Only the REST base URI is given and the other three are null. Relative paths are
        /// appended under /openapi/, as the delete path asserted below shows.
        /// </summary>
        private readonly ClientContext context = new ClientContext(new Uri("http://127.0.0.1:5080/openapi/"), null, null, null);

        [Fact]
        public void QueryValuesAreEscapedAndASubscriptionIsDeletedUnderItsPath()
        {
            // Both GetInstruments overloads must escape reserved characters in keywords. For
            // example, "a&b+c#" must arrive as "a%26b%2Bc%23", so & cannot start a new parameter
            // and # cannot start a fragment. Wait() makes sure each request is recorded before
            // Asked is read.
            new ReferenceDataService(logger, context, http).GetInstruments("a&b+c#", 0, "Stock").Wait();
            new ReferenceDataService(logger, context, http).GetInstruments("x=y", 10, 0, "Stock").Wait();
            // This call is not waited on. Answer records the Uri when it is called and returns an
            // already completed task.
            new NetPositionService(logger, context, http).GetNetPositions("ck+1/A==", null, "ak&1");
            // The delete must go to the subscription path followed by the context id "c1" and then
            // the reference id "r1", which is the reverse of the argument order.
            new ExcelHttpService(logger, context, new JsonConverterService(new StrategyProvider()), http).RemoveSubscription("trade/v1/infoprices/subscriptions", "r1", "c1").Wait();

            Assert.Contains("keywords=a%26b%2Bc%23&", http.Asked[0].AbsoluteUri);
            Assert.Contains("keywords=x%3Dy&", http.Asked[1].AbsoluteUri);
            // + / = in a key are escaped as %2B %2F %3D. AccountKey must come last in the query.
            Assert.Contains("ClientKey=ck%2B1%2FA%3D%3D&", http.Asked[2].AbsoluteUri);
            Assert.EndsWith("&AccountKey=ak%261", http.Asked[2].AbsoluteUri);
            Assert.Equal("/openapi/trade/v1/infoprices/subscriptions/c1/r1", http.Asked[3].AbsolutePath);
        }

        [Fact]
        public void BalancesReadTheAccountsFirstAndAFailedClientReadStillEndsTheSetUp()
        {
            // Keys match by suffix of the path, so "port/v1/accounts" and "port/v1/accounts/me"
            // each answer their own path with the same one-account list. No other path has a body,
            // so any other read gets 404.
            http.Bodies["port/v1/accounts/me"] = "{\"Data\":[{\"AccountId\":\"A1\",\"AccountKey\":\"ak1\",\"ClientKey\":\"ck1\"}]}";
            http.Bodies["port/v1/accounts"] = http.Bodies["port/v1/accounts/me"];
            http.Bodies["port/v1/balances"] = "{\"CashBalance\":5}";
            var portfolio = new PortfolioService(logger, context, http);

            // GetBalances is given the account id "A1", but the balances request must carry the
            // key "ak1". The last recorded Uri shows how the id was turned into that key.
            Assert.Equal(5m, portfolio.GetBalances("A1").Result.CashBalance);
            Assert.EndsWith("AccountKey=ak1", http.Asked.Last().AbsoluteUri);
            // InitializeAccounts must return true and leave the user logged in, even though any
            // request outside the table gets 404.
            Assert.True(portfolio.InitializeAccounts().Result);
            Assert.True(portfolio.IsUserLoggedIn());
            // The client key "ck+1" must be escaped to "ck%2B1" in the query.
            Assert.Equal("A1", portfolio.GetAccounts("ck+1").Result.Single().AccountId);
            Assert.Contains("ClientKey=ck%2B1&", http.Asked.Last().AbsoluteUri);
        }

        [Fact]
        public void APriceUpdateWithoutAFormatKeepsTheStoredOne()
        {
            var stored = new PriceResponse { DisplayAndFormat = new InstrumentDisplayAndFormat { Format = PriceDisplayFormatType.Fractions, Decimals = 2 } };
            // The update leaves Format at its default and sets Decimals to 4. The stored Fractions
            // format must survive while Decimals becomes 4.
            new PropertyCopier(logger).UpdatePriceValues(new PriceResponse { DisplayAndFormat = new InstrumentDisplayAndFormat { Decimals = 4 } }, stored);
            Assert.Equal(PriceDisplayFormatType.Fractions, stored.DisplayAndFormat.Format);
            Assert.Equal(4, stored.DisplayAndFormat.Decimals);
        }

        /// <summary>
        /// Fake IHttpHelper that routes every verb to Answer and ignores the token, cookies and
        /// request body.
        /// </summary>
        private class TableHttp : IHttpHelper
        {
            public readonly List<Uri> Asked = new List<Uri>();
            public readonly Dictionary<string, string> Bodies = new Dictionary<string, string>();

            private Task<HttpResponseMessage> Answer(Uri uri)
            {
                Asked.Add(uri);
                // Only AbsolutePath is compared, so the query string never affects the match. When
                // no key matches, FirstOrDefault yields a default pair whose Value is null, and
                // the answer is 404.
                var body = Bodies.FirstOrDefault(b => uri.AbsolutePath.EndsWith(b.Key)).Value;
                return Task.FromResult(body == null ? new HttpResponseMessage(HttpStatusCode.NotFound)
                    : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
            }

            public Task<HttpResponseMessage> GetAsync(Uri uri, string accessToken, CookieContainer cookieContainer = null) => Answer(uri);
            public Task<HttpResponseMessage> DeleteAsync(Uri uri, string accessToken, CookieContainer cookieContainer = null) => Answer(uri);
            public Task<HttpResponseMessage> PostAsync(Uri uri, string accessToken, object request, CookieContainer cookieContainer = null) => Answer(uri);
            public Task<HttpResponseMessage> PutAsync(Uri uri, string accessToken, object request, CookieContainer cookieContainer = null) => Answer(uri);
            public Task<HttpResponseMessage> PatchAsync(Uri uri, string accessToken, object request, CookieContainer cookieContainer = null) => Answer(uri);
        }
    }
}
