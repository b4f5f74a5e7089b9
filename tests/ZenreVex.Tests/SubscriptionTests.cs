/*
 * Each test runs one or two scripted host sessions and checks the sheet dumps and the add-in's
 * log. Order ids are taken from POST replies by regex and then looked for in the subscription
 * rows. Those rows land at varying row numbers, so the asserts fix the column letter and accept
 * any row. The first test posts, patches and deletes orders and expects the subscribed rows to
 * follow without a refresh. The second makes the server drop every subscription and expects the
 * add-in to subscribe again under a new reference id.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ZenreVex.Tests
{
    /// <summary>
    /// Live subscriptions in cells: OpenAPISubscribe, its OPENAPISUBSCRIBERTD rows, the RTD server
    /// and streaming, through the host against the stand-in server.
    /// </summary>
    [Collection("AddIn")]
    public class SubscriptionTests
    {
        private const string SubscribeOrders = "set A1 =OpenAPISubscribe(\"port/v1/orders/subscriptions\",\"ClientKey:ck-bob\",\"\",\"OrderId,BuySell,Amount\")";
        /// <summary>
        /// AMOUNT is replaced with the order size before each post.
        /// </summary>
        private const string Order = "{AccountKey:ak-bob-1,Uic:1002,AssetType:Stock,BuySell:Buy,Amount:AMOUNT,OrderType:Limit,OrderPrice:5,OrderDuration:{DurationType:DayOrder}}";

        [Fact]
        public void SubscribedRowsFollowTheServersChangesWithoutARefresh()
        {
            // The first order is posted before the subscriptions and the second after the first
            // dump. The second should appear only in the second dump, reached by streaming alone.
            var output = AddInHost.Run("press btnLogin", "login bob bob-pass", "wait 2",
                "set F1 =OpenAPIPost(\"trade/v2/orders\",\"" + Order.Replace("AMOUNT", "7") + "\")", "wait 1",
                SubscribeOrders,
                "set J1 =OpenAPISubscribe(\"port/v1/balances/subscriptions\",\"ClientKey:ck-bob,AccountKey:ak-bob-1\",\"\",\"CashBalance,Currency\")",
                "wait 3", "sheet",
                "set F2 =OpenAPIPost(\"trade/v2/orders\",\"" + Order.Replace("AMOUNT", "8") + "\")", "wait 3", "sheet");
            var sheets = output.Split(new[] { "> sheet" }, StringSplitOptions.None);
            var first = Regex.Match(sheets[1], "F1: {\"OrderId\":\"([0-9]+)\"}").Groups[1].Value;
            var second = Regex.Match(sheets[2], "F2: {\"OrderId\":\"([0-9]+)\"}").Groups[1].Value;

            Assert.Contains("A1: OrderId   [=OpenAPISubscribe(", sheets[1]);
            // The newline shows that B1 holds only its header text, with no formula suffix. Only
            // A1 carries the OpenAPISubscribe formula.
            Assert.Contains("B1: BuySell\n", sheets[1]);
            // Each RTD row names its reference id (ExcelTrader_ followed by hex digits and
            // dashes), the field and the order id.
            Assert.Matches("A[0-9]+: " + first + "   {=OPENAPISUBSCRIBERTD\\(\"ExcelTrader_[-0-9a-f]+\",\"OrderId\",\"" + first + "\"\\)}", sheets[1]);
            Assert.Contains("J1: CashBalance   [=OpenAPISubscribe(", sheets[1]);
            Assert.Contains("K2: EUR   {=OPENAPISUBSCRIBERTD(", sheets[1]);
            Assert.DoesNotContain(": " + second + "   {", sheets[1]);
            Assert.Matches("A[0-9]+: " + second + "   {=OPENAPISUBSCRIBERTD", sheets[2]);
            // Column C is Amount, the third field, so a value of 8 marks the second order's row.
            Assert.Matches("C[0-9]+: 8   {=OPENAPISUBSCRIBERTD", sheets[2]);

            // The second session subscribes again, patches the first order to 9 and deletes the
            // second. "set A1" with nothing after it clears the subscription cell, and the last
            // wait gives the add-in time to remove that subscription on the server.
            output = AddInHost.Run("press btnLogin", "login bob bob-pass", "wait 2", SubscribeOrders, "wait 3", "sheet",
                "set F1 =OpenAPIPatch(\"trade/v2/orders\",\"{AccountKey:ak-bob-1,OrderId:" + first + ",Amount:9,OrderType:Limit,OrderPrice:5,OrderDuration:{DurationType:DayOrder}}\")",
                "set F2 =OpenAPIDelete(\"trade/v2/orders/" + second + "?AccountKey=ak-bob-1\")", "wait 3", "sheet",
                "set A1", "wait 7");
            sheets = output.Split(new[] { "> sheet" }, StringSplitOptions.None);
            // changed keeps the whole cell reference from the second dump, while deleted keeps
            // only the row number from the first dump.
            var changed = Regex.Match(sheets[2], "(A[0-9]+): " + first + "   {").Groups[1].Value;
            var deleted = Regex.Match(sheets[1], "A([0-9]+): " + second + "   {").Groups[1].Value;

            // Substring(1) drops the column letter, so for a match in A12 the Amount cell C12 is
            // checked.
            Assert.Contains("C" + changed.Substring(1) + ": 9   {", sheets[2]);
            // The deleted order's row stays in place but shows an empty value.
            Assert.Matches("A" + deleted + ":    {=OPENAPISUBSCRIBERTD", sheets[2]);
            Assert.Contains("Data successfully deleted for uri http://127.0.0.1:5080/openapi/port/v1/orders/subscriptions/", AddInHost.Log());
        }

        [Fact]
        public void ASubscriptionTheServerDropsIsMadeAgainAndOneItRefusesShowsWhy()
        {
            // A1 is a valid balance subscription. E1 points at a path that accepts no POST, so its
            // refusal text ends up in the cell.
            var output = AddInHost.Run("press btnLogin", "login alice alice-pass", "wait 2",
                "set A1 =OpenAPISubscribe(\"port/v1/balances/subscriptions\",\"ClientKey:ck-alice,AccountKey:ak-alice-2\",\"\",\"CashBalance,Currency\")",
                "set E1 =OpenAPISubscribe(\"port/v1/orders\",\"ClientKey:ck-alice\",\"\",\"OrderId\")", "wait 7", "sheet",
                "!post http://127.0.0.1:5080/admin/reset-subscriptions", "wait 4", "sheet");
            var log = AddInHost.Log();

            Assert.Contains("E1: POST is not allowed on /port/v1/orders.", output);
            Assert.Contains("HeartBeat control message received for reference ids ExcelTrader_", log);
            // The old reference id is read from the log. It is empty if no reset was logged, and
            // Assert.NotEmpty then fails.
            var resetId = Regex.Match(log, "Resetting subscription for reference id: (ExcelTrader_[-0-9a-f]+)").Groups[1].Value;
            Assert.NotEmpty(resetId);
            Assert.Matches("A2: 25000   {=OPENAPISUBSCRIBERTD\\(\"ExcelTrader_", output);
            var sheets = output.Split(new[] { "> sheet" }, StringSplitOptions.None);
            // The old id appears in the first dump but not in the second, which shows the
            // subscription was made again under a new id.
            Assert.Contains(resetId, sheets[1]);
            Assert.DoesNotContain(resetId, sheets[2]);
        }
    }
}
