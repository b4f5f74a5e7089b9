/*
 * Clears stale rows under an Excel output range and builds request body strings. CheckAndClearRows
 * starts at the row after the range and walks down to the last used row, clearing any row that has
 * no formula and shows text within the range's columns. It stops at the first row that has a
 * formula or shows no text. The four-argument CreateBody builds a JSON body with arguments, field
 * groups, the context id, a reference id and a refresh rate.
 */
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZenreVex.Utilities;
using System;
using System.Linq;
using System.Text;

namespace ZenreVex.Application
{
    public partial class UserDefinedFunctions
    {
        private static void CheckAndClearRows(Range range)
        {
            // The sheet's last used row is its first used row plus its row count minus one, so a
            // used range starting at row 3 with 10 rows ends at row 12.
            int lastUsedRow = range.Worksheet.UsedRange.Row + range.Worksheet.UsedRange.Rows.Count - 1;
            for (int i = range.Cells[range.Rows.Count, 1].Row + 1; i <= lastUsedRow; i++)
            {
                Range rowRange = range.Worksheet.Range[range.Worksheet.Rows[i].Cells[1, range.Cells[1, 1].Column], range.Worksheet.Rows[i].Cells[1, range.Cells[1, 1].Column + range.Columns.Count - 1]];
                // HasFormula returns DBNull when only some cells hold formulas, so a row with
                // mixed formulas also stops the loop.
                if (!(rowRange.HasFormula.GetType() == typeof(DBNull) || rowRange.HasFormula) && CheckIfRangeRowHasAnyContent(rowRange))
                {
                    rowRange.ClearContents();
                    continue;
                }
                break;
            }
        }

        private static bool CheckIfRangeRowHasAnyContent(Range range)
        {
            bool result = false;
            foreach (Range item in range.Cells)
            {
                // Checks the displayed Text, so a cell counts as filled only if it shows
                // something.
                if (!string.IsNullOrEmpty(item.Cells[1, 1].Text))
                {
                    result = true;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Joins the three parts with no separators.
        /// </summary>
        private static string CreateBody(string uri, string arguments, string fieldGroups)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(uri);
            sb.Append(arguments);
            sb.Append(fieldGroups);
            return sb.ToString();
        }

        private static string CreateBody(string uri, string arguments, string fieldGroups, string referenceId)
        {
            arguments = StringExtensions.ToKeyValueJsonString(arguments);
            bool isAccountsUri = uri.ToLowerInvariant().Contains("accounts");
            // Any uri containing "accounts" gets a refresh rate of 10000, and every other uri gets
            // 1000.
            string referenceIdAndRefreshRate = $"\"ReferenceId\":\"{referenceId}\",\"RefreshRate\":{(isAccountsUri ? 10000 : 1000)}";
            string[] fieldGroupNames = fieldGroups.Split(',');
            fieldGroups = string.Join("\",\"", fieldGroupNames);
            arguments = (string.IsNullOrEmpty(arguments) ? arguments : (arguments + ","));
            return "{\"Arguments\":{" + arguments + (string.IsNullOrEmpty(fieldGroups) ? string.Empty : ("\"FieldGroups\":[\"" + fieldGroups + "\"]")) + "},\"ContextId\":\"" + OpenApiGetContextId() + "\"," + referenceIdAndRefreshRate + "}";
        }
    }
}
