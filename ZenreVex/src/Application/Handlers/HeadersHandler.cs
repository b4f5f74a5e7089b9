/*
 * Writes the header strings a subclass supplies across one worksheet row from a start cell, queued
 * to run as an Excel macro.
 */
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;

namespace ZenreVex.Application.Handlers;

public abstract class HeadersHandler
{
    internal void CreateHeader(int rowIndex, int columnIndex, Worksheet worksheet)
    {
        ExcelAsyncUtil.QueueAsMacro(async () =>
        {
            // The post-increment moves one column right for each header.
            foreach (var header in GetHeaders()) worksheet.Cells[rowIndex, columnIndex++].Value = header;
        });
    }

    public abstract string[] GetHeaders();
}
