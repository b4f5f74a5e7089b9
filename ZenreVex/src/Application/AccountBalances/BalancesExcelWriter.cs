/*
 * Writes an account balance row into the sheet beside the calling cell, and gives that row's
 * range. Field names come from BalancesHandler at construction, and values are read from a
 * BalanceResponse by those names. Each write is queued with ExcelAsyncUtil.QueueAsMacro, so cells
 * change only after the method returns. The header and PreserveFormula variants return the first
 * item for the calling cell and put the rest to its right.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using OpenApiClientLib.Models.AccountBalance;
using OpenApiClientLib.Utilities;
using ZenreVex.Application.Accounts;
using Microsoft.Practices.Unity;
using Constants = ZenreVex.Utilities.Constants;

namespace ZenreVex.Application.AccountBalances
{
    public class BalancesExcelWriter
    {
        /// <summary>
        /// This is the same array instance that BalancesHandler holds, so it must not be changed in
        /// place.
        /// </summary>
        private readonly string[] _accountBalanceHeaders;

        /// <summary>
        /// Equals the 19 names in BalancesHandler's list, so changing that list needs this changed
        /// too.
        /// </summary>
        private const int AccountBalancesHeadersCount = 19;

        public BalancesExcelWriter()
        {
            var balancesHandler = DIEngine.Container.Resolve<BalancesHandler>();
            _accountBalanceHeaders = balancesHandler.GetAccountBalancesPropertyNames();
        }
        
        internal string WriteBalancesPreserveFormula(BalanceResponse balances, Worksheet sheet, ExcelReference startCell)
        {
            var balanceProps = new List<object>(ModelHelper.GetPropertiesAsDictionary(balances, _accountBalanceHeaders).Values);

            // The first value goes back to the caller rather than into a cell, so the written list
            // is one shorter than the header list.
            var firstValue = balanceProps[0].ToString();
            balanceProps.RemoveAt(0);

            ExcelAsyncUtil.QueueAsMacro((delegate
            {
                // ExcelReference is zero-based and Cells is one-based, so +1 is the caller's own
                // column and +2 the next one; with 19 headers the range spans 18 cells.
                int firstColumn = startCell.ColumnFirst + 2;
                int row = startCell.RowFirst + 1;

                sheet.Range[sheet.Cells[row, firstColumn],
                        sheet.Cells[
                            row, firstColumn + _accountBalanceHeaders.Length-2]].Value
                    = balanceProps.ToArray();
            }));

            return firstValue;
        }

        internal void WriteBalances(BalanceResponse balances, Worksheet sheet, ExcelReference startCell)
        {
            object[] balanceProps = ModelHelper.GetPropertiesAsDictionary(balances, _accountBalanceHeaders).Values.ToArray();

            ExcelAsyncUtil.QueueAsMacro((delegate
            {
                // Starts in the calling column itself and spans one cell per header, 19 in all.
                int firstColumn = startCell.ColumnFirst + 1;
                int row = startCell.RowFirst + 1;

                sheet.Range[sheet.Cells[row, firstColumn],
                        sheet.Cells[
                            row, firstColumn + _accountBalanceHeaders.Length-1]].Value
                    = balanceProps;
            }));

        }

        internal string WriteHeaders(Worksheet sheet, ExcelReference startCell)
        {
            ExcelAsyncUtil.QueueAsMacro((delegate
            {
                int firstColumn = startCell.ColumnFirst + 2;
                int row = startCell.RowFirst + 1;
                // Copied before RemoveAt, so the shared array keeps its first name.
                var headerList = _accountBalanceHeaders.ToList();

                headerList.RemoveAt(0);
                sheet.Range[sheet.Cells[row, firstColumn],
                        sheet.Cells[
                            row, firstColumn + _accountBalanceHeaders.Length-2]].Value
                    = headerList.ToArray();
            }));
            return _accountBalanceHeaders[0];

        }

        public static Microsoft.Office.Interop.Excel.Range GetAccountBalanceRangeFromCurrentCell()
        {

            // If the caller is not a cell reference, this falls back to zero-based row 1, column 1
            // with an empty sheet name.
            var cell = XlCall.Excel(XlCall.xlfCaller) as ExcelReference ??
                       new ExcelReference(1, 1, 1, 1, "");

            var worksheet = WorkSheetInstances.GetWorksheetForCell(cell);
            int row = cell.RowFirst + 1;
            int col = cell.ColumnFirst + 1;
            // With 19 this ends 18 columns to the right of the caller, giving 19 cells.
            int colLast = cell.ColumnFirst + AccountBalancesHeadersCount;

            return worksheet.Range[worksheet.Cells[row, col],
                worksheet.Cells[row, colLast]];
        }

    }

}
