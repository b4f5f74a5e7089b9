using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Microsoft.Practices.Unity;
using ZenreVex.Application;
using ZenreVex.Application.InstrumentSearch;

namespace ZenreVex.Hyperlinks
{
    /// <summary>
    /// Puts one hyperlink per comma-separated link in the cells right of the target, each showing
    /// its link and tagged (as its screen tip) with the source, which WorksheetLinkHandler reads
    /// when it is clicked.
    /// </summary>
    public class DefaultHyperlinkVisitor : IHyperlinkVisitor
    {
        public virtual void Visit(ExcelReference target, string links, string source)
        {
            AddLinks(target, links, source, 1);
        }

        protected static void AddLinks(ExcelReference target, string links, string source, int firstColumnOffset)
        {
            var worksheet = WorkSheetInstances.GetWorksheetForCell(target);
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                var column = target.ColumnFirst + 1 + firstColumnOffset;
                foreach (var link in links.Split(','))
                {
                    if (string.IsNullOrWhiteSpace(link)) continue;
                    Range cell = worksheet.Cells[target.RowFirst + 1, column++];
                    worksheet.Hyperlinks.Add(cell, "", "", source, link.Trim());
                }
            });
        }
    }

    /// <summary>
    /// Instrument search results: the earlier links of the cell are replaced, and the new ones
    /// follow the search headers and open the instrument when clicked.
    /// </summary>
    public class HyperlinkInstrumentVisitor : DefaultHyperlinkVisitor
    {
        public override void Visit(ExcelReference target, string links, string source)
        {
            var searchHandler = DIEngine.Container.Resolve<InstrumentSearchHandler>();
            var worksheet = WorkSheetInstances.GetWorksheetForCell(target);
            searchHandler.RemoveExistingFormula(links, target, worksheet);
            searchHandler.RegisterHyperlinkHandler(worksheet);
            AddLinks(target, links, "OpenApiInstrumentSearch", searchHandler.GetHeaders().Length);
        }
    }
}
