/*
 * Tracks which comma-separated links each result cell last produced and clears stale hyperlinks
 * when that cell recalculates. RemoveExistingFormula records the new link text for the cell, keyed
 * by its Range. Inside a macro queued through Excel-DNA, it then walks down the rows while each
 * row's array formula mentions OpenApiInstruments, deleting hyperlinks to the right of the header
 * columns.
 */
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Microsoft.Practices.Unity;
using ZenreVex.Application.Handlers;
using ZenreVex.Utilities;
using System.Collections.Generic;
using System.Linq;

namespace ZenreVex.Application.InstrumentSearch
{
    internal class InstrumentSearchHandler : HeadersHandler
    {
        /// <summary>
        /// Maps a result cell to the comma-separated link text last stored for it; it persists
        /// across calls.
        /// </summary>
        private Dictionary<Range, string> _linksDictionary = new Dictionary<Range, string>();

        public void RegisterHyperlinkHandler(Worksheet worksheet)
        {
            DIEngine.Container.Resolve<WorksheetLinkHandler>().RegisterOpenApiLinkHandler(worksheet);
        }

        /// <summary>
        /// The header count (4) also sets the column offset where hyperlink cells begin.
        /// </summary>
        public override string[] GetHeaders()
        {
            return new string[] { "Symbol", "AssetType", "UIC", "Description" };
        }

        public void RemoveExistingFormula(string newlinks, ExcelReference currentCell, Worksheet worksheet)
        {
            int linkCount = 0;
            bool rangeExists = false;
            // The reference is converted before the macro is queued, but all dictionary and sheet
            // work runs later, inside the queued macro.
            Range currentRange = ExcelUtilities.ConvertExcelReferenceToRange2(currentCell);

            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                // Checking if the range exists
                foreach (var link in _linksDictionary)
                {
                    // Matches by row, column and worksheet, not by key identity.
                    if (link.Key.Row == currentRange.Row && link.Key.Column == currentRange.Column && link.Key.Worksheet == currentRange.Worksheet)
                    {
                        var links = _linksDictionary[link.Key].Split(',');
                        linkCount = links.Length;
                        rangeExists = true;
                        // Reuses the stored key object so the indexer assignment below replaces
                        // that entry instead of adding another.
                        currentRange = link.Key;
                        break;
                    }

                }

                if (rangeExists)
                {
                    _linksDictionary[currentRange] = newlinks;
                }
                else
                {
                    // Blank link text is not stored for a cell that has no entry yet.
                    if (!string.IsNullOrEmpty(newlinks.Trim()))
                        _linksDictionary.Add(currentRange, newlinks);
                }

                // Check for existing formulaArray
                string arrayFormula = currentRange.FormulaArray as string;
                int replicatedRow = 0;
                // Old links "a,b,c" give linkCount 3. New "a" splits to 1, and 3 >= 1, so clearing
                // runs; it is skipped when the new text has more links.
                while (arrayFormula != null && arrayFormula.Contains("OpenApiInstruments") &&
                        (linkCount >= newlinks.Split(',').Length))
                {
                    if (linkCount == 0) break;
                    // Remove 
                    foreach (var link in currentRange.Worksheet.Range[worksheet.Cells[currentRange.Row + replicatedRow, currentRange.Column + GetHeaders().Length],
                                                     worksheet.Cells[currentRange.Row + replicatedRow, currentRange.Column + GetHeaders().Length + linkCount]].Cells.Hyperlinks.Cast<Hyperlink>().ToList())
                    {
                        link.TextToDisplay = " ";
                        link.Delete();
                    }
                    // Moves to the next row of the spilled array before reading its formula.
                    replicatedRow += 1;

                    dynamic formulaArrayRange = worksheet.Range[worksheet.Cells[currentRange.Row + replicatedRow, currentRange.Column],
                                                               worksheet.Cells[currentRange.Row + replicatedRow, currentRange.Column]];

                    arrayFormula = formulaArrayRange.FormulaArray as string;
                }
            });
        }
    }
}
