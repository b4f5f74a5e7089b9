/*
 * Base class for strategies that turn per-column lists of concrete JSON paths into row
 * dictionaries. PrepareJsonQuery narrows the current column to paths under the incoming query's
 * parent. If none match, it backs off to shorter ancestors and then to the whole column. It passes
 * these candidates to the subclass's FindAndAddColumnQueries, which calls PrepareJsonQuery again
 * for the next column. In each finished row, a path with indices such as [3] rewritten to [] is
 * the key, and the concrete path is the value.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace OpenApiClientLib.JsonService
{
    public abstract class ArrayDataStrategy
    {
        protected const string PropertySeperator = ".";
        protected const string JsonArraySimbol = "[]";
        /// <summary>
        /// Matches one [n] index that is not directly next to another, so Data[0].Items[2] becomes
        /// Data[].Items[], while A[0][1] is left unchanged.
        /// </summary>
        protected const string RegexExpresionToFindArray = @"(?<!\[\d+\])(\[\d+\])(?!\[\d+\])";

        private bool _shouldDataTokenBeCloned;
        /// <summary>
        /// This field is static, so all instances share one Regex, and each constructor replaces
        /// it.
        /// </summary>
        protected static Regex _regex;

        public ArrayDataStrategy()
        {
            _regex = new Regex(RegexExpresionToFindArray);
        }

        public bool ShouldDataTokenBeCloned
        {
            get { return _shouldDataTokenBeCloned; }
            protected set { _shouldDataTokenBeCloned = value; }
        }

        /// <summary>
        /// Returns the extra paths stored for this column path, or null when the dictionary has no
        /// entry for it.
        /// </summary>
        protected virtual List<string> GetSiblingQuery(string firstSiblingElement, Dictionary<string, List<string>> allSiblingColumns)
        {
            List<string> retValue;
            allSiblingColumns.TryGetValue(firstSiblingElement, out retValue);
            return retValue;
        }

        protected abstract void FindAndAddColumnQueries(List<List<string>> allColumns, Dictionary<string, List<string>> allSiblingColumns, List<Dictionary<string, string>> allRowsQueries, int columnIndex, List<string> currentRowQueryResult,
          ref int currentRowIndex, IEnumerable<string> currentColumnQueries);

        public abstract void PrepareJsonQuery(List<List<string>> allColumns, Dictionary<string, List<string>> allSiblingColumns, List<Dictionary<string, string>> allRowsQueries, string query, int columnIndex, List<string> currentRowQueryResult);

        /// <summary>
        /// For example, the query Data[0].NetPositions[1].PositionBase.MarketValue gives the parent
        /// Data[0].NetPositions[1].PositionBase; if no path in the column starts with that, the
        /// loop tries Data[0].NetPositions[1] and then Data[0].
        /// </summary>
        public virtual void PrepareJsonQuery(List<List<string>> allColumns, Dictionary<string, List<string>> allSiblingColumns, List<Dictionary<string, string>> allRowsQueries, string query, int columnIndex, List<string> currentRowQueryResult, ref int currentRowIndex)
        {
            // In case query is like Data[].NetPositions[].PositionBase.MarketValue
            // we need to split with "." and check Data[].NetPositions[].PositionBase  column exists other wise Data[].NetPositions[].Position.PositionBase;
            var parentSelectorQuery = query;
            int lastDotIndex = query.LastIndexOf(PropertySeperator);

            if (lastDotIndex > -1)
            {
                parentSelectorQuery = query.Substring(0, lastDotIndex);
            }

            // This is a lazy LINQ query, so it runs again each time it is enumerated, including by
            // Any and by the subclass loop.
            IEnumerable<string> currentColumnQueries = allColumns[columnIndex].Where(obj => obj.IndexOf(parentSelectorQuery) == 0);

            if (!currentColumnQueries.Any())
            {
                
                var queryValues = parentSelectorQuery.Split(new string[] {PropertySeperator},
                                                        System.StringSplitOptions.RemoveEmptyEntries);
                for (int i = queryValues.Length - 2; i >= 0; i--)
                {
                    var grandParentSelector = string.Join(PropertySeperator, queryValues, 0, i + 1);
                    currentColumnQueries = allColumns[columnIndex].Where(obj => obj.IndexOf(grandParentSelector) == 0);

                    if (currentColumnQueries.Any())
                    {
                        break;
                    }
                }

                if (!currentColumnQueries.Any())
                {
                    // When no ancestor matches at all, every path in the column becomes a
                    // candidate.
                    currentColumnQueries = allColumns[columnIndex];
                }
            }
               
            FindAndAddColumnQueries(allColumns, allSiblingColumns, allRowsQueries, columnIndex, currentRowQueryResult, ref currentRowIndex, currentColumnQueries); ;

        }        
    }  
}
