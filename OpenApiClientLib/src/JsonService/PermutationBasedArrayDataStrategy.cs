/*
 * Builds rows from every combination of candidate paths across the columns. For each candidate, it
 * appends the path and its siblings to the shared row and recurses into the next column. At the
 * last column it records the row, and it then removes what it added. Where such paths exist,
 * narrowing by the parent prefix keeps nested paths under the element already chosen.
 */
using System.Collections.Generic;
using System.Linq;

namespace OpenApiClientLib.JsonService
{
    public class PermutationBasedArrayDataStrategy : ArrayDataStrategy
    {
        public PermutationBasedArrayDataStrategy(bool isDataTokenCloned)
        {
            ShouldDataTokenBeCloned = isDataTokenCloned;
        }

        protected override void FindAndAddColumnQueries(List<List<string>> allColumns, Dictionary<string, List<string>> allSiblingColumns, List<Dictionary<string, string>> allRowsQueries, int columnIndex, List<string> currentRowQueryResult,
            ref int currentRowIndex, IEnumerable<string> currentColumnQueries)
        {
            // For example, columns [A], [B0, B1], [C0, C1] with no narrowing give four rows: A
            // with B0 or B1, each paired with C0 or C1.
            foreach (string currentColumnQuery in currentColumnQueries)
            {
                string query = currentColumnQuery;
                List<string> siblingColumnQuery = GetSiblingQuery(currentColumnQuery, allSiblingColumns);

                currentRowQueryResult.Add(currentColumnQuery);

                if (siblingColumnQuery != null && siblingColumnQuery.Count > 0)
                {
                    currentRowQueryResult.AddRange(siblingColumnQuery);
                }

                if (allColumns.Count == columnIndex + 1)
                {
                    // Distinct drops repeated paths; two different paths that reduce to the same
                    // []-form key make ToDictionary throw.
                    allRowsQueries.Add(currentRowQueryResult.Distinct().ToDictionary(obj => _regex.Replace(obj, JsonArraySimbol), obj => obj));
                }
                else
                    PrepareJsonQuery(allColumns, allSiblingColumns, allRowsQueries, currentColumnQuery, columnIndex + 1, currentRowQueryResult, ref currentRowIndex);

                // Backtracks so that the next candidate starts from the row the caller built.
                currentRowQueryResult.Remove(query);

                if (siblingColumnQuery != null && siblingColumnQuery.Count > 0)
                {
                    currentRowQueryResult.RemoveAll(obj => siblingColumnQuery.Contains(obj));
                }

            }
        }

        public override void PrepareJsonQuery(List<List<string>> allColumns, Dictionary<string, List<string>> allSiblingColumns,  List<Dictionary<string, string>> allRowsQueries, string query, int columnIndex, List<string> currentRowQueryResult)
        {
            var index = 0;
            base.PrepareJsonQuery(allColumns, allSiblingColumns,  allRowsQueries, query, columnIndex, currentRowQueryResult, ref index);
        }
    }
}
