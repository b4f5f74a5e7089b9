/*
 * Builds rows by pairing paths by their position instead of combining them. The first column with
 * more than one path drives the rows: every candidate in it is visited, and the shared row counter
 * advances after each one. Every other column adds only its candidate at the counter's position.
 * Columns are sorted by size once at the top level, so single-path columns come before the driving
 * column.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OpenApiClientLib.JsonService
{
    public class IndexBasedArrayDataStrategy : ArrayDataStrategy
    {
        public IndexBasedArrayDataStrategy(bool isDataTokenCloned)
        {
            ShouldDataTokenBeCloned = isDataTokenCloned;
        }

        protected override void FindAndAddColumnQueries(List<List<string>> allColumns, Dictionary<string, List<string>> allSiblingColumns, List<Dictionary<string, string>> allRowsQueries, int columnIndex, List<string> currentRowQueryResult,
           ref int currentRowIndex, IEnumerable<string> currentColumnQueries)
        {
            var index = 0;
            // This is -1 when no column has more than one path; the counter then stays 0, so each
            // column adds only its first candidate.
            var refColumnindex = allColumns.FindIndex((list => list.Count > 1));

            foreach (string currentColumnQuery in currentColumnQueries)
            {
                // For example, sorted columns [A], [B0, B1], [C0, C1] with no prefix narrowing
                // give the rows {A, B0, C0} and {A, B1, C1}; positions are counted within the
                // filtered candidates.
                if (index == currentRowIndex || refColumnindex == columnIndex)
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
                        // Distinct drops repeated paths, but two different paths that reduce to
                        // the same []-form key make ToDictionary throw.
                        allRowsQueries.Add(currentRowQueryResult.Distinct().ToDictionary(obj => _regex.Replace(obj, JsonArraySimbol), obj => obj));
                    }
                    else
                        PrepareJsonQuery(allColumns, allSiblingColumns, allRowsQueries, currentColumnQuery, columnIndex + 1, currentRowQueryResult, ref currentRowIndex);

                    // Removes what this level added, so the shared row list can be reused for the
                    // next candidate.
                    currentRowQueryResult.Remove(query);

                    if (siblingColumnQuery != null && siblingColumnQuery.Count > 0)
                    {
                        currentRowQueryResult.RemoveAll(obj => siblingColumnQuery.Contains(obj));
                    }
                }

                if (columnIndex == refColumnindex)
                {
                    currentRowIndex += 1;
                }
                index++;
            }
        }

        public override void PrepareJsonQuery(List<List<string>> allColumns, Dictionary<string, List<string>> allSiblingColumns, List<Dictionary<string, string>> allRowsQueries, string query, int columnIndex, List<string> currentRowQueryResult)
        {
            // Sorting builds a new list and leaves the caller's list unchanged; OrderBy is stable,
            // so columns of equal size keep their order.
            allColumns = allColumns.OrderBy(list => list.Count).ToList();
            
            var index = 0;
            base.PrepareJsonQuery(allColumns, allSiblingColumns, allRowsQueries, query, columnIndex, currentRowQueryResult, ref index);
        }
    }
}
