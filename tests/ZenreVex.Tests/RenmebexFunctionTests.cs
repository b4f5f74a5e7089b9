/*
 * Runs the add-in through AddInHost with a script of commands: press a button, log in, wait, set
 * cell formulas, dump the sheet and post to the admin endpoint. Each test then checks the text the
 * run prints. Both tests share the "AddIn" collection, so xUnit runs them one after the other and
 * never in parallel.
 */
using System;
using Xunit;

namespace ZenreVex.Tests
{
    /// <summary>
    /// RENMEBEXTraderGetSubscription, RENMEBEXTraderGetRefData and the rows SubscribeFx writes,
    /// through the host against the stand-in server.
    /// </summary>
    [Collection("AddIn")]
    public class RenmebexFunctionTests
    {
        [Fact]
        public void SubscriptionsShowTheirRowsAndFollowTheServer()
        {
            // The run logs in, anchors a price subscription at A1 and an order subscription at
            // A10, and dumps the sheet. It then changes the price of Uic 1002, places an order
            // from Z1, waits and dumps the sheet again.
            var output = AddInHost.Run("press btnLogin", "login alice alice-pass", "wait 2",
                "set A1 =RENMEBEXTraderGetSubscription(\"trade/v1/infoprices/subscriptions\",\"\",\"{\"\"Uic\"\":\"\"1002\"\",\"\"Arguments\"\":{\"\"Uics\"\":\"\"1002,1003\"\",\"\"AssetType\"\":\"\"Stock\"\"}}\")",
                "set A10 =RENMEBEXTraderGetSubscription(\"port/v1/orders/subscriptions\",\"\",\"{\"\"Uic\"\":\"\"\"\",\"\"Arguments\"\":{\"\"ClientKey\"\":\"\"ck-alice\"\"}}\")",
                "wait 4", "sheet", "!post http://127.0.0.1:5080/admin/price?Uic=1002&AssetType=Stock&Bid=31&Ask=31.5",
                "set Z1 =OpenAPIPost(\"trade/v2/orders\",\"{AccountKey:ak-alice-2,Uic:1004,AssetType:Etf,BuySell:Buy,Amount:3,OrderType:Limit,OrderPrice:5,OrderDuration:{DurationType:DayOrder}}\")",
                "wait 6", "sheet");
            // Splitting on "> sheet" leaves the text before the first dump at index 0, the first
            // dump at 1 and the second at 2.
            var sheets = output.Split(new[] { "> sheet" }, StringSplitOptions.None);
            // The new order's id is read from Z1's result in the second dump.
            var order = System.Text.RegularExpressions.Regex.Match(sheets[2], "Z1: {\"OrderId\":\"([0-9]+)\"}").Groups[1].Value;

            // Each Uic listed in the arguments gets its own row below the anchor: A2 for 1002 and
            // A3 for 1003. Each row holds an OPENAPISUBSCRIBERTD formula keyed by Uic.
            Assert.Matches("A2: [^\\n]*{=OPENAPISUBSCRIBERTD\\(\"[^\"]+\",\"Uic\",\"1002\"\\)}", sheets[1]);
            Assert.Matches("A3: [^\\n]*{=OPENAPISUBSCRIBERTD\\(\"[^\"]+\",\"Uic\",\"1003\"\\)}", sheets[1]);
            // The posted Ask of 31.5 must be absent from the first dump and present in a
            // subscribed cell in the second.
            Assert.DoesNotContain(": 31.5   {", sheets[1]);
            Assert.Contains(": 31.5   {=OPENAPISUBSCRIBERTD(", sheets[2]);
            // The order that already exists shows from the start. The new order's row only shows
            // after the server reports it.
            Assert.Contains("\"OrderId\",\"5001\")}", sheets[1]);
            Assert.DoesNotContain("\"OrderId\",\"" + order + "\")}", sheets[1]);
            Assert.Contains("\"OrderId\",\"" + order + "\")}", sheets[2]);
        }

        [Fact]
        public void ReferenceDataShowsForEachQueryAndTheErrorPathsShowTheCodesText()
        {
            // A8 asks for an asset type that returns no data, A9 passes arguments that are not
            // JSON, and A10 subscribes to a path the server does not serve.
            var output = AddInHost.Run("press btnLogin", "login alice alice-pass", "wait 2",
                "set A1 =RENMEBEXTraderGetRefData(\"ref/v1/instruments\",\"{\"\"AssetTypes\"\":\"\"Stock\"\"}\")",
                "set A5 =RENMEBEXTraderGetRefData(\"ref/v1/instruments\",\"{\"\"AssetTypes\"\":\"\"Etf\"\"}\")",
                "set A8 =RENMEBEXTraderGetRefData(\"ref/v1/instruments\",\"{\"\"AssetTypes\"\":\"\"Bond\"\"}\")",
                "set A9 =RENMEBEXTraderGetRefData(\"ref/v1/instruments\",\"AssetTypes:Stock\")",
                "set A10 =RENMEBEXTraderGetSubscription(\"trade/v1/nothing/subscriptions\",\"\",\"{\"\"Uic\"\":\"\"1\"\"}\")",
                "wait 4", "sheet");

            // These texts only appear if the Stock and Etf queries at A1 and A5 each wrote their
            // rows.
            Assert.Contains("ACME:xams", output);
            Assert.Contains("EUIDX:xams", output);
            Assert.Contains("A8: No Content Found", output);
            Assert.Contains("A9: Exception Happened while getting ref data", output);
            Assert.Contains("No endpoint POST /trade/v1/nothing/subscriptions.", output);
        }
    }
}
