/*
 * Resizes an array formula so it covers exactly the rows and columns of its result, and holds the
 * fields and URI text for a fields request. Resize reads the formula from range and clears an
 * existing array of the wrong size. It then rewrites the formula over a block anchored at the
 * range's first cell. While the formula is written, getResult sits in the shared
 * _getPreviousResults dictionary under keyForGetRequest, and the finally block removes it whether
 * the write succeeds or fails. Formulas over 255 characters, which FormulaArray rejects, are
 * written in pieces through a placeholder.
 */
using Microsoft.Office.Interop.Excel;
using OpenApiClientLib.Application;
using System;
using System.Text.RegularExpressions;

namespace ZenreVex.Application
{
    public partial class UserDefinedFunctions
    {
        private sealed partial class AutoResizeContext
        {
            /// <summary>
            /// Cells holding the formula; its first cell anchors the resized block.
            /// </summary>
            internal Range range;
            /// <summary>
            /// Result to display; its row and column counts set the size of the block written.
            /// </summary>
            internal object[,] resultWithHeaders;
            /// <summary>
            /// Written back as the last argument of the shortened formula.
            /// </summary>
            internal bool includeHeaders;
            internal string keyForGetRequest;
            internal object getResult;

            internal void Resize()
            {
                try
                {
                    // An array formula has to be read through FormulaArray; other cells use
                    // Formula.
                    object formula = !range.HasArray ? range.Formula : range.FormulaArray;

                    // An array that already covers rows times columns cells is left as it is; for
                    // example, a 6-cell array holding a 3x2 result needs no change.
                    if (!(range.HasArray && range.Count == resultWithHeaders.GetLength(0) * resultWithHeaders.GetLength(1)))
                    {
                        if (range.HasArray)
                        {
                            range.CurrentArray.Clear();
                        }

                        if (!range.HasArray || (range.HasArray && range.Count < resultWithHeaders.GetLength(0) * resultWithHeaders.GetLength(1)))
                        {
                            if (range.HasArray)
                            {
                                range.CurrentArray.Clear();
                            }

                            // For a 3x2 result the block runs from the first cell to Offset[2,1],
                            // which is three rows by two columns.
                            var target = range.Worksheet.Range[range.Cells[1, 1], range.Cells[1, 1].Offset[resultWithHeaders.GetLength(0) - 1, resultWithHeaders.GetLength(1) - 1]];
                            string formulaText = formula as string;
                            if (formulaText != null && formulaText.Length > 255)
                            {
                                string placeholder = "\"xxx\"";
                                // The position of the first ,\" is searched with the CONCATENATE(
                                // wrappers removed, and everything up to it is kept as the
                                // formula's leading part.
                                int separatorIndex = formulaText.Replace("CONCATENATE(", "").IndexOf(",\"", StringComparison.Ordinal);
                                // The placeholder stands in for all string arguments, so the first
                                // write stays under the length limit.
                                string shortFormula = formulaText.Substring(0, separatorIndex + 1) + $"CONCATENATE({placeholder}),{includeHeaders})";
                                target.FormulaArray = shortFormula;
                                string arguments = string.Empty;
                                if (formulaText.Contains("CONCATENATE("))
                                {
                                    arguments = formulaText.Substring(separatorIndex + 1, formulaText.Length - separatorIndex - 1);
                                }
                                else
                                {
                                    arguments = formulaText.Substring(separatorIndex + 1, formulaText.LastIndexOf("\",", StringComparison.Ordinal) - separatorIndex - 1);
                                }

                                // Puts the argument text back into the short formula and takes the
                                // contents of each CONCATENATE(...) group.
                                var enumerator = Regex.Matches(shortFormula.Replace(placeholder, arguments), "CONCATENATE\\((.*?)\\)").GetEnumerator();
                                try
                                {
                                    while (enumerator.MoveNext())
                                    {
                                        // Empty string arguments are dropped, and the rest are
                                        // split at the "," boundaries between quoted arguments.
                                        string input = ((Match)enumerator.Current).Groups[1].Value.Replace(",\"\"", string.Empty);
                                        string[] parts = input.Split(new string[1] { "\",\"" }, StringSplitOptions.RemoveEmptyEntries);
                                        for (int index = 0; index < parts.Length; index++)
                                        {
                                            if (string.IsNullOrEmpty(parts[index]))
                                            {
                                                continue;
                                            }

                                            string part = parts[index].Replace("CONCATENATE(", "").Replace(")", "");
                                            // Splitting removes the quotes at the edges of each
                                            // piece, so they are added back.
                                            if (part[0] != '"')
                                            {
                                                part = "\"" + part;
                                            }

                                            if (part[part.Length - 1] != '"')
                                            {
                                                part += "\"";
                                            }

                                            // Each piece except the last carries a new
                                            // placeholder, so the next Replace extends the list:
                                            // pieces a and b give "a","xxx" and then "a","b".
                                            if (index + 1 != parts.Length)
                                            {
                                                part += "," + placeholder;
                                            }

                                            UserDefinedFunctions._getPreviousResults.TryAdd(keyForGetRequest, getResult);
                                            // Replaces the placeholder inside the formulas in the
                                            // target cells, growing the formula one piece at a
                                            // time.
                                            target.Replace(placeholder, part);
                                        }
                                    }
                                }
                                finally
                                {
                                    if (enumerator is IDisposable disposable)
                                    {
                                        disposable.Dispose();
                                    }
                                }
                            }
                            else
                            {
                                UserDefinedFunctions._getPreviousResults.TryAdd(keyForGetRequest, getResult);
                                target.FormulaArray = formulaText;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures are only logged, so the calling function still returns normally.
                    UserDefinedFunctions._logger.Log(LogLevel.Error, "Auto Resize formula cant be set due to exception " + ex.Message);
                }
                finally
                {
                    // Removes the cached result even when an exception occurred.
                    UserDefinedFunctions._getPreviousResults.TryRemove(keyForGetRequest, out var _);
                }
            }
        }

        private sealed class GetFieldsContext
        {
            public string fields;

            public string uri;

            /// <summary>
            /// Ignores both arguments and always returns the stored fields value.
            /// </summary>
            internal string SelectFields(string k, string v)
            {
                return fields;
            }
        }
    }
}
