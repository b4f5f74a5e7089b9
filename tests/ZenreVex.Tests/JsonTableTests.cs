/*
 * Checks how ExcelHttpService.GetObjectResponse turns a JSON response into a two-dimensional
 * object grid. A comma-separated field list picks the columns, and each item of a "Data" array or
 * a root array becomes a row. A "Name[]." path adds a row for each inner item, repeating the
 * parent's values. The url argument decides whether sibling arrays are paired by index or
 * combined, and optional arguments filter by a unique id or add padding. The file also covers
 * JsonUtility.AddMissingProperty and the error body model ResponseStatus.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpenApiClientLib.Application;
using OpenApiClientLib.JsonService;
using OpenApiClientLib.Models;
using OpenApiClientLib.ServiceProxy;
using OpenApiClientLib.Utilities;
using System;
using Xunit;

namespace ZenreVex.Tests
{
    /// <summary>
    /// The JSON-to-table rules behind ExcelHttpService.GetObjectResponse, and error bodies.
    /// </summary>
    public class JsonTableTests
    {
        /// <summary>
        /// Two orders, the first with two legs and the second with one, so expanding Legs gives
        /// 1+1+1 = 3 rows.
        /// </summary>
        private const string Orders = "{\"__count\":2,\"Data\":[{\"OrderId\":\"1\",\"Amount\":10,\"Legs\":[{\"Uic\":21,\"Side\":\"Buy\"},{\"Uic\":22,\"Side\":\"Sell\"}]},"
            + "{\"OrderId\":\"2\",\"Amount\":5,\"Legs\":[{\"Uic\":31,\"Side\":\"Buy\"}]}]}";
        /// <summary>
        /// One item with two Bids and two Asks: pairing them by index gives 2 rows and combining
        /// them gives 2×2 = 4.
        /// </summary>
        private const string Depth = "{\"Data\":[{\"Uic\":7,\"Bids\":[{\"P\":1},{\"P\":2}],\"Asks\":[{\"Q\":3},{\"Q\":4}]}]}";

        public JsonTableTests()
        {
            // The grid helpers are static and work through the converter the last instance got.
            var logger = new TestLogger();
            var context = new ClientContext(new Uri("http://127.0.0.1:5080/openapi/"), new Uri("http://127.0.0.1:5080/streaming/isalive"),
                new Uri("ws://127.0.0.1:5080/streaming/connect"), new Uri("http://127.0.0.1:5080/streaming/authorize"));
            // HttpHelpers is built with a real logger, but no test in this class sends a request.
            new ExcelHttpService(logger, context, new JsonConverterService(new StrategyProvider()), new HttpHelpers(logger));
        }

        [Fact]
        public void PlainPathsGiveOneRowPerItemAndABlankForAMissingField()
        {
            // Cells keep their JSON types, so the integer 10 comes back as 10L. A field the item
            // lacks, like Status, gives a single space.
            var grid = ExcelHttpService.GetObjectResponse(JToken.Parse(Orders), "OrderId,Amount,Status");
            Assert.Equal(new object[,] { { "1", 10L, " " }, { "2", 5L, " " } }, grid);

            // An empty array also gives a single space, not an empty string.
            var emptyTags = ExcelHttpService.GetObjectResponse(JToken.Parse("{\"Data\":[{\"OrderId\":\"1\",\"Tags\":[]}]}"), "OrderId,Tags");
            Assert.Equal(new object[,] { { "1", " " } }, emptyTags);
        }

        [Fact]
        public void AUniqueIdKeepsOnlyTheMatchingItem()
        {
            // The last two arguments name a field and the value it must have. Only the order whose
            // OrderId is "2" survives.
            var grid = ExcelHttpService.GetObjectResponse(JToken.Parse(Orders), "OrderId,Amount", "OrderId", "2");
            Assert.Equal(new object[,] { { "2", 5L } }, grid);
        }

        [Fact]
        public void NestedArraysGiveARowPerInnerItemUnderItsParent()
        {
            // Each leg becomes its own row under its order's OrderId. Cells go through ToStrings,
            // so the check does not depend on which type each cell holds.
            var grid = ExcelHttpService.GetObjectResponse(JToken.Parse(Orders), "OrderId,Legs[].Uic,Legs[].Side", url: "port/v1/orders/me");
            Assert.Equal(new object[,] { { "1", "21", "Buy" }, { "1", "22", "Sell" }, { "2", "31", "Buy" } }, ToStrings(grid));

            // A root array works without "Data". An order with an empty Legs array still gives one
            // row, but here the blank is "" rather than the single space seen on the plain path.
            var rootArray = ExcelHttpService.GetObjectResponse(JToken.Parse("[{\"OrderId\":\"1\",\"Legs\":[{\"Uic\":21}]},{\"OrderId\":\"2\",\"Legs\":[]}]"), "OrderId,Legs[].Uic", url: "port/v1/orders/me");
            Assert.Equal(new object[,] { { "1", "21" }, { "2", "" } }, ToStrings(rootArray));
        }

        [Fact]
        public void AnItemInAnotherOrderOrWithAnEmptyValueKeepsItsCells()
        {
            // The second item has no OrderId, so it is added at the item's end.
            var reordered = ExcelHttpService.GetObjectResponse(JToken.Parse("{\"Data\":[{\"OrderId\":\"1\",\"Amount\":10,\"Legs\":[{\"Uic\":21}]},{\"Amount\":5,\"Legs\":[{\"Uic\":31}]}]}"),
                "OrderId,Amount,Legs[].Uic", url: "port/v1/orders/me");
            // The missing OrderId leaves "" in its own column instead of shifting Amount and Uic
            // to the left.
            Assert.Equal(new object[,] { { "1", "10", "21" }, { "", "5", "31" } }, ToStrings(reordered));

            // An empty object as a value also gives "".
            var emptyValue = ExcelHttpService.GetObjectResponse(JToken.Parse("{\"Data\":[{\"Tag\":\"a\",\"Legs\":[{\"Uic\":21}]},{\"Tag\":{},\"Legs\":[{\"Uic\":31}]}]}"),
                "Tag,Legs[].Uic", url: "port/v1/orders/me");
            Assert.Equal(new object[,] { { "a", "21" }, { "", "31" } }, ToStrings(emptyValue));

            // Every missing level on the dotted path is created, and the last one is set to "".
            Assert.Equal("{\"A\":{\"B\":{\"C\":\"\"}}}", JsonUtility.AddMissingProperty(new JObject(), "A.B.C").ToString(Formatting.None));
        }

        [Fact]
        public void PriceEndpointsPairSiblingArraysByIndexAndOthersCombineThem()
        {
            // Under trade/v1/infoprices/list, Bids[i] is paired with Asks[i], giving (1,3) and
            // (2,4).
            var paired = ExcelHttpService.GetObjectResponse(JToken.Parse(Depth), "Uic,Bids[].P,Asks[].Q", url: "trade/v1/infoprices/list");
            Assert.Equal(new object[,] { { "7", "1", "3" }, { "7", "2", "4" } }, ToStrings(paired));

            // Under any other url, each Bid is combined with each Ask, with Bids as the outer
            // loop.
            var combined = ExcelHttpService.GetObjectResponse(JToken.Parse(Depth), "Uic,Bids[].P,Asks[].Q", url: "port/v1/depth");
            Assert.Equal(new object[,] { { "7", "1", "3" }, { "7", "1", "4" }, { "7", "2", "3" }, { "7", "2", "4" } }, ToStrings(combined));
        }

        [Fact]
        public void ASingleObjectWithTheEmptyRowGetsARowAndAColumnOfPadding()
        {
            // A single object gives one row, and Name is left out because it is not requested.
            // includeEmptyRow then adds a row and a column of "", so one cell becomes a 2×2 grid.
            var grid = ExcelHttpService.GetObjectResponse(JToken.Parse("{\"ClientKey\":\"ck\",\"Name\":\"n\"}"), "ClientKey", includeEmptyRow: true);
            Assert.Equal(new object[,] { { "ck", "" }, { "", "" } }, grid);
        }

        [Fact]
        public void AnErrorBodyGivesItsMessageAndFieldErrors()
        {
            var status = JsonConvert.DeserializeObject<ResponseStatus>(
                "{\"ErrorCode\":\"InvalidRequest\",\"Message\":\"Bad order\",\"ErrorInfo\":{\"ErrorCode\":\"IllegalAmount\",\"Message\":\"Amount too small\"},\"ModelState\":{\"Amount\":[\"Required\"]}}");
            // GetCompleteErrorMessage on the inner ErrorInfo returns its own message, not the
            // outer "Bad order".
            Assert.Equal("Amount too small", status.ErrorInfo.GetCompleteErrorMessage());
            // ModelState maps a field name to its list of messages.
            Assert.Equal(new[] { "Required" }, status.ModelState["Amount"]);
        }

        /// <summary>
        /// Copies the grid with each cell turned into text by ToString, keeping null as null, so
        /// expected grids can be written as strings.
        /// </summary>
        private static object[,] ToStrings(object[,] grid)
        {
            var result = new object[grid.GetLength(0), grid.GetLength(1)];
            for (int i = 0; i < grid.GetLength(0); i++)
                for (int j = 0; j < grid.GetLength(1); j++)
                    result[i, j] = grid[i, j]?.ToString();
            return result;
        }
    }
}
