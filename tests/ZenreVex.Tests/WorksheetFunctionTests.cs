/*
 * Each test runs one scripted host session per block and checks the cells in the returned sheet
 * dumps. "set" enters a single-cell formula and "array" an array formula over a range. The write
 * test splits its transcript on "> sheet" to compare the sheet before and after a refresh formula.
 * Order ids come from the POST replies and are then looked for in the rows the GET fills.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ZenreVex.Tests
{
    /// <summary>
    /// The GET, write and refresh worksheet functions, typed into the host's cells against the
    /// stand-in server.
    /// </summary>
    [Collection("AddIn")]
    public class WorksheetFunctionTests
    {
        /// <summary>
        /// Shared GET arguments: one URL and three fields, which fill columns A to C of an array.
        /// </summary>
        private const string Orders = "\"port/v1/orders/me\",\"OrderId,BuySell,Amount\"";
        private const string NewOrder = "\"{AccountKey:ak-bob-1,Uic:1001,AssetType:Stock,BuySell:Buy,Amount:10,OrderType:Limit,OrderPrice:5,OrderDuration:{DurationType:DayOrder}}\"";

        [Fact]
        public void GetFunctionsFillTheirCellsWithTheRequestedFields()
        {
            // A1's URL carries the /openapi/ prefix while the others are relative, so both forms
            // must resolve to the same service.
            var output = AddInHost.Run("press btnLogin", "login alice alice-pass", "wait 2",
                "set A1 =OpenAPIGet(\"/openapi/port/v1/balances/me\",\"CashBalance,Currency\")",
                "array A3:C4 =OpenAPIGet(" + Orders + ")",
                "array A6:B6 =OpenAPIGetAsync(\"port/v1/clients/me\",\"ClientKey,DefaultCurrency\")",
                "set E1 =OpenAPIGetAutoResize(\"port/v1/positions/me\",\"PositionId,NetPositionId\",TRUE)",
                "set H1 =OpenAPIGetAccountList(\"\")", "wait 3", "sheet");

            Assert.Contains("A1: 125000", output);
            Assert.Contains("A3: 5001", output);
            Assert.Contains("B3: Buy", output);
            Assert.Contains("C3: 100", output);
            Assert.Contains("A4: 5002", output);
            Assert.Contains("B4: Sell", output);
            Assert.Contains("A6: ck-alice", output);
            Assert.Contains("B6: EUR", output);
            // The auto-resizing GET grows from its header at E1 down to E4, holding three position
            // rows, and writes nothing at E5.
            Assert.Contains("E1: PositionId   {=OpenAPIGetAutoResize", output);
            Assert.Contains("E4: 7003", output);
            Assert.DoesNotContain("E5:", output);
            // The account list writes its header at H1 and spills right and down. I3 holds the
            // second account's key.
            Assert.Contains("H1: AccountId   {=OpenAPIGetAccountList(\"\")}", output);
            Assert.Contains("I3: ak-alice-2   {=OpenAPIGetAccountList(\"\")}", output);
        }

        [Fact]
        public void WritesChangeTheServersOrdersAndRefreshShowsThem()
        {
            var output = AddInHost.Run("press btnLogin", "login bob bob-pass", "wait 2",
                "array A1:C3 =OpenAPIGet(" + Orders + ")",
                "set E1 =OpenAPIPost(\"trade/v2/orders\"," + NewOrder + ")",
                "set E2 =OpenAPIPost(\"trade/v2/orders\"," + NewOrder + ")", "wait 1", "sheet",
                "set G1 =OpenAPIRefreshFormula()", "wait 2", "sheet");
            var sheets = output.Split(new[] { "> sheet" }, StringSplitOptions.None);
            var placed = Regex.Matches(sheets[1], "E[12]: {\"OrderId\":\"([0-9]+)\"}").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();

            Assert.Equal(2, placed.Length);
            // The first dump shows the fixed A1:C3 array without the new orders. Only after
            // OpenAPIRefreshFormula at G1 does the second dump show both of them.
            Assert.DoesNotContain(": " + placed[0] + "   {", sheets[1]);
            Assert.Contains(": " + placed[0] + "   {", sheets[2]);
            Assert.Contains(": " + placed[1] + "   {", sheets[2]);

            output = AddInHost.Run("press btnLogin", "login bob bob-pass", "wait 2",
                "array A1:C3 =OpenAPIGet(" + Orders + ")",
                "set E3 =OpenAPIPatch(\"trade/v2/orders\",\"{AccountKey:ak-bob-1,OrderId:" + placed[0] + ",ExternalReference:my,ref,Amount:30,OrderType:Limit,OrderPrice:5,OrderDuration:{DurationType:DayOrder}}\")",
                "set E4 =OpenAPIDelete(\"trade/v2/orders/" + placed[1] + "?AccountKey=ak-bob-1\")", "wait 1", "sheet",
                "set G2 =OpenAPIRefreshCurrentSheetFormula()", "wait 2", "sheet");
            sheets = output.Split(new[] { "> sheet" }, StringSplitOptions.None);

            Assert.Contains("E3: {\"OrderId\":\"" + placed[0] + "\"}", sheets[1]);
            Assert.Contains("E4: {\"Orders\":[{\"OrderId\":\"" + placed[1] + "\"}]}", sheets[1]);
            // The patched order's Amount of 30 shows in C1 or C2 only after
            // OpenAPIRefreshCurrentSheetFormula, and the deleted order is gone from the array.
            Assert.Matches("C[12]: 30   {", sheets[2]);
            Assert.DoesNotContain(": " + placed[1] + "   {", sheets[2]);
        }

        [Fact]
        public void TheFunctionsRefuseWhatTheirCodeChecks()
        {
            // Builds 21 field names, F1 to F21, one more than the limit of 20 checked at A3.
            var fields = string.Join(",", Enumerable.Range(1, 21).Select(i => "F" + i));
            // A1 is set before signing in and so reports unauthorized. The other cells are set
            // after sign-in.
            var output = AddInHost.Run("set A1 =OpenAPIGet(\"port/v1/orders/me\",\"OrderId\")",
                "press btnLogin", "login alice alice-pass", "wait 2",
                "set A2 =OpenAPIGet(\"\",\"OrderId\")",
                "set A3 =OpenAPIGetAutoResize(\"port/v1/orders/me\",\"" + fields + "\",TRUE)",
                "set A4 =OpenAPIPost(\"charts/v1/charts/subscriptions\",\"{A:B}\")",
                "set A5 =OpenAPIPost(\"trade/v2/orders\",\"{AccountKey:ak-alice-1,Uic:1001,AssetType:Stock,BuySell:Buy,Amount:1000000,OrderType:Market,OrderDuration:{DurationType:DayOrder}}\")",
                "set A6 =OpenAPIDelete(\"trade/v2/orders/9999?AccountKey=ak-alice-1\")", "wait 1", "sheet");

            Assert.Contains("A1: You are unauthorized.", output);
            Assert.Contains("A2: Uri is invalid. It is empty. Please enter valid Uri", output);
            Assert.Contains("A3: Maximum field count can not exceed more than 20", output);
            Assert.Contains("A4: Uri: charts/v1/charts/subscriptions is Restricted, Please contact support for more details", output);
            // A5 and A6 check that the reason for refusing an order too large for the cash
            // available, and for an unknown order id, appears in the cell.
            Assert.Contains("A5: The order's cost exceeds the cash available for trading.", output);
            Assert.Contains("A6: No working order 9999 on account 9100001-EUR.", output);
        }
    }
}
