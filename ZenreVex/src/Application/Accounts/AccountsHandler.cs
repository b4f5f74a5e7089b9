/*
 * Writes an account table for a client key next to the cell holding the account-list formula, and
 * later blanks those tables. ShowAccountsList resolves the API client once and awaits the
 * portfolio service. It then records the formula cell's position and table size in a shared static
 * list and queues the sheet writes to run as an Excel macro. CleanAccountsLists walks that list,
 * blanks each table whose anchor cell still holds the formula, and drops the cached client so the
 * next call resolves it again.
 */
using ExcelDna.Integration;
using Microsoft.Practices.Unity;
using OpenApiClientLib.Application;
using OpenApiClientLib.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZenreVex.Application.Accounts
{
    public class AccountsHandler
    {
        /// <summary>
        /// Index 0 is never written as a header because that column holds the formula cell itself.
        /// The array's length also sets each table's column count.
        /// </summary>
        public static string[] AccountHeaders = { "Account Id", "Account Key", "Acount Group Name", "Acount Group Key", "Client Id", "Client Key" };
        /// <summary>
        /// Anchor cells of tables already written, kept so CleanAccountsLists knows what to blank.
        /// It is null until the first ShowAccountsList call and again after a full clean.
        /// </summary>
        private static List<AccountsFormulaReference> _formulaCells;
        private static ApiClient _apiClient;
        public const string AccountListFormula = "=OpenApiGetAccountList";

        public static async Task ShowAccountsList(ExcelReference formulaCell, string clientKey)
        {
            _formulaCells = _formulaCells ?? new List<AccountsFormulaReference>();

            // ExcelReference indexes are zero-based while the sheet's Cells are one-based, so
            // adding 1 points at the formula cell itself. For a formula in B3 (row 2, column 1)
            // this gives Cells[3, 2].
            int colIdx = formulaCell.ColumnFirst + 1;
            int rowIdx = formulaCell.RowFirst + 1;

            var sheet = WorkSheetInstances.GetWorksheetForCell(formulaCell);

            // Resolved from the container only when no client is cached; CleanAccountsLists clears
            // the cache.
            _apiClient = _apiClient ?? DIEngine.Container.Resolve<ApiClient>();

            var accounts = await GetAccounts(clientKey);

            if (accounts == null)
            {
                // Sheet writes are queued as a macro because the await may resume off Excel's main
                // thread. The message goes one column right of the formula cell.
                ExcelAsyncUtil.QueueAsMacro(delegate
                {
                    sheet.Cells[rowIdx, colIdx + 1].Value = "No accounts found for specified client key";
                });

                return;
            }

            AddToFormulaCells(new AccountsFormulaReference
            {
                ExcelReference = formulaCell,
                RowCount = accounts.Length,
                ColumnCount = AccountHeaders.Length
            });

            ExcelAsyncUtil.QueueAsMacro(delegate
            {
                // Headers fill the formula's own row starting at the next column. The data rows
                // below start at the formula column, so Account Id sits under the formula.
                for (int i = 1; i < AccountHeaders.Length; i++)
                {
                    sheet.Cells[rowIdx, colIdx + i].Value = AccountHeaders[i];
                }

                foreach (var account in accounts)
                {
                    // Pre-increment moves down before writing, so the first account lands one row
                    // below the headers.
                    sheet.Cells[++rowIdx, colIdx].Value = account.AccountId;
                    sheet.Cells[rowIdx, colIdx + 1].Value = account.AccountKey;
                    sheet.Cells[rowIdx, colIdx + 2].Value = account.AccountGroupName;
                    sheet.Cells[rowIdx, colIdx + 3].Value = account.AccountGroupKey;
                    sheet.Cells[rowIdx, colIdx + 4].Value = account.ClientId;
                    sheet.Cells[rowIdx, colIdx + 5].Value = account.ClientKey;
                }
            });
        }

        private static async Task<AccountData[]> GetAccounts(string clientKey)
        {
            // A null result makes ShowAccountsList write a message instead of a table.
            return await _apiClient.PortfolioService.GetAccounts(clientKey);            
        }

        public static void CleanAccountsLists()
        {
            _apiClient = null;

            if (_formulaCells == null || _formulaCells.Count == 0) return;

            // Walks backwards so index 0 is queued last, and its macro nulls the list only after
            // all other blanking macros were queued.
            for (int i = _formulaCells.Count - 1; i >= 0; i--)
            {
                AccountsFormulaReference currentFormulaRef = _formulaCells[i];

                var formulaCell = currentFormulaRef.ExcelReference;
                var colIdx = formulaCell.ColumnFirst + 1;
                var rowIdx = formulaCell.RowFirst + 1;

                var sheet = WorkSheetInstances.GetWorksheetForCell(formulaCell);
                var cell = sheet.Cells[rowIdx, colIdx];

                string cellFormula = cell.Formula;

                // Tables whose anchor cell no longer starts with the account-list formula are left
                // untouched.
                if (cellFormula is string formula &&
                    !string.IsNullOrWhiteSpace(formula) &&
                    formula.StartsWith(AccountListFormula))
                {
                    // Copies i because the for-loop variable is shared and changes before the
                    // queued delegate runs.
                    int index = i;
                    ExcelAsyncUtil.QueueAsMacro(delegate
                    {
                        // The header row is blanked from column 1, matching what was written. Rows
                        // below are blanked across all ColumnCount columns.
                        for (int k = 1; k < currentFormulaRef.ColumnCount; k++) 
                            sheet.Cells[rowIdx, colIdx + k].Value = "";

                        for (int r = 1; r <= currentFormulaRef.RowCount; r++)
                        {
                            int row = rowIdx + r;
                            for(int j = 0; j < currentFormulaRef.ColumnCount; j++) 
                                sheet.Cells[row, colIdx + j].Value = "";
                        }

                        if (index == 0) _formulaCells = null;
                    });
                }
            }
        }
        private static void AddToFormulaCells(AccountsFormulaReference newCellRef)
        {
            // An entry is a duplicate when sheet, first row and first column match. The stored
            // entry is kept, so a later call with more rows does not update its RowCount.
            if (!_formulaCells.Any(cellRef =>
                            newCellRef.ExcelReference.ColumnFirst == cellRef.ExcelReference.ColumnFirst &&
                            newCellRef.ExcelReference.RowFirst == cellRef.ExcelReference.RowFirst &&
                            newCellRef.ExcelReference.SheetId == cellRef.ExcelReference.SheetId))
            {
                _formulaCells.Add(newCellRef);
            }
        }
    }
}
