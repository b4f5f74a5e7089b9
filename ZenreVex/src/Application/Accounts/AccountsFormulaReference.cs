/*
 * Pairs an Excel cell reference with row and column counts, both zero until set.
 */
using ExcelDna.Integration;
using Microsoft.Practices.Unity;
using NLog;
using OpenApiClientLib.Models;
using Settings;

namespace ZenreVex.Application.Accounts
{
    internal class AccountsFormulaReference
    {
       internal ExcelReference ExcelReference;
       internal int RowCount = 0;
       internal int ColumnCount = 0;
    }
}
