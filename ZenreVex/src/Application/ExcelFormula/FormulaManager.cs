/*
 * Keeps a per-instance list of formula cells and, before a save, rewrites each cell whose array
 * formula still begins with its expected text. AddFormulaToSave fills the list and
 * WriteFormulasToExcel walks it, raising a static flag that makes every instance ignore additions
 * meanwhile. RemoveExistingFormula clears a header row and the rows beneath it that repeat a child
 * formula, using IsCellContainsFormula to find where that block ends.
 */
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using OpenApiClientLib.Application;
using OpenApiClientLib.Contract;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace ZenreVex.Application.ExcelFormula
{
	public partial class FormulaManager
	{
		private static Microsoft.Office.Interop.Excel.Application _application;

		public static Microsoft.Office.Interop.Excel.Application Application
		{
			get
			{
				// Casts the host application from Excel-DNA to the interop type once and caches it
				// in the static field for all instances.
				return _application ?? (_application = (Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application);
			}
		}

		private static Workbook _currentWorkbook;
		private List<FormulaModel> _formulas;
		private ILogger _logger;

		private static bool _writingToExcel = false;

		public FormulaManager(ILogger logger)
		{
			_formulas = new List<FormulaModel>();
			_logger = logger;
		}

		public IEnumerable<FormulaModel> GetExistingFormulas()
		{
			return _formulas;
		}

		#region Init Helpers

		public void AddFormulaToSave(FormulaModel formula)
		{
			if (_currentWorkbook == null)
				Initialize();

			if (formula == null)
			{
				_logger.Log(LogLevel.Error, "formula parameter cannot be null for AddFormula");
				throw new ArgumentNullException(nameof(formula), "formula to add must be non-null");
			}
			// Additions made while WriteFormulasToExcel is looping, for example from a CleanUp
			// callback, are dropped without notice, since adding to _formulas then would make its
			// foreach throw.
			if (_writingToExcel == false)
			{
				_formulas.Add(formula);
			}
		}

		// Write formulas
		public void WriteFormulasToExcel()
		{
			// Write current set of formulas
			_logger.Log(LogLevel.Warning, "Writing formulas to excel.");
			_writingToExcel = true;
			// The flag is cleared even when a formula write rethrows, and that exception stops the
			// remaining formulas from being written.
			try
			{
				foreach (var formula in _formulas)
				{
					WriteFormulaToExcel(formula);
				}
			}
			finally
			{
				_writingToExcel = false;
			}
		}

		public IEnumerable<FormulaModel> LoadFormulasFromWorkBook()
		{
			Workbook workbook = Application.ActiveWorkbook;
			return LoadFormulasFromWorkBook(workbook);
		}

		public IEnumerable<FormulaModel> LoadFormulasFromWorkBook(Workbook workbook)
		{
			// The list is replaced before the scan, and the scan is queued to run once Excel can
			// take macro calls, so it runs after this method has returned.
			_formulas = new List<FormulaModel>();
			// https://stackoverflow.com/questions/24519316/why-is-the-excel-range-specialcells-method-so-slow-and-is-there-an-alternative
			ExcelAsyncUtil.QueueAsMacro(() =>
			{
				foreach (Worksheet worksheet in workbook.Worksheets)
				{
					if (worksheet != null)
					{
						Range cellsWithFormulas = null;
						try
						{
							// SpecialCells throws a COMException when a sheet has no formula
							// cells; that is logged at Info and the sheet is skipped.
							cellsWithFormulas = worksheet.Cells.SpecialCells(XlCellType.xlCellTypeFormulas);
						}
						catch (System.Runtime.InteropServices.COMException exception)
						{
							_logger.Log(LogLevel.Info, exception.Message);
						}

						if (cellsWithFormulas != null)
						{
							foreach (var item in cellsWithFormulas)
							{
							}
						}
					}
				}
			});

			return _formulas;
		}

		internal void RemoveExistingFormula(string parentFormula, string childFormula, Range startingCell, int lengthToOverride, bool removeHeader)
		{
			try
			{
				var startRow = startingCell.Row;
				var startCol = startingCell.Column;

				var workSheet = startingCell.Worksheet;

				_logger.Log(LogLevel.Debug, $"Clearing formula-{childFormula}, on worksheet - {workSheet.Name}, Row- {startRow}");
				// If child formulae is empty, then it is the parent one.. So just remove the formula with <= lengthToOverride column values
				if (string.IsNullOrEmpty(childFormula))
				{
					// Clears one row lengthToOverride cells wide; for a start of C5 and a length
					// of 3 that is C5:E5.
					Range okRange = workSheet.Range[startingCell, workSheet.Cells[startRow, startCol + lengthToOverride - 1]];
					okRange.Value = "";
					return;
				}

				if (removeHeader)
				{
					Range okRange = workSheet.Range[startingCell, workSheet.Cells[startRow, startCol + lengthToOverride - 1]];
					okRange.Value = "";
					okRange.ClearFormats();
				}

				// Rows below the header are cleared one by one while the first cell of the row
				// holds childFormula, ignoring case; the first row without it ends the loop.
				startRow += 1;
				while (true)
				{
					Range firstCellColumn = workSheet.Cells[startRow, startCol];
					if (!IsCellContainsFormula(firstCellColumn, childFormula))
						return;

					var firstCell = workSheet.Cells[startRow, startCol];
					var lastCell = workSheet.Cells[startRow, startCol + lengthToOverride - 1];
					
					var okRange = workSheet.Range[firstCell, lastCell];
					okRange.Value = "";
					okRange.ClearHyperlinks();
					okRange.ClearFormats();

					startRow += 1;
				}
			}
			catch (Exception exception)
			{
				// Errors are logged and swallowed, so a failure partway leaves the later rows as
				// they were.
				_logger.Log(LogLevel.Error, $"RemoveExistingFormula:Exception:{exception.Message}, If exception is Hresult:0x800a01a8, one reason could be cell formula no longer exists on sheet.", exception);
			}
		}

		internal bool IsCellContainsFormula(Range cell, string formula)
		{
			try
			{
				// A non-string Formula, such as the array a multi-cell range returns, becomes null
				// here and counts as no match.
				var value = cell.Formula as string;
				if (string.IsNullOrEmpty(value))
					return false;

				// A null formula argument throws here and is caught below, so it yields false.
				var isContained = value.ToLowerInvariant().Contains(formula.ToLowerInvariant());
				if (isContained == false)
					return false;
				return true;
			}
			catch (Exception exception)
			{
				_logger.Log(LogLevel.Debug, $"IsCellContainFormula : Exception : {exception.Message}", exception);
			}
			return false;
		}

		#endregion Init Helpers

		#region Private Helpers

		/// <summary>
		/// Write the formula.
		/// </summary>
		/// <param name="formula">Formula to write.</param>
		private void WriteFormulaToExcel(FormulaModel formula)
		{
			try
			{
				Range cell = formula.CellReference;

				var existingFormula = cell.FormulaArray as string;
				// The match is a prefix test, so with ExpectedFormulaBeforeSave "F(A1)" an
				// existing "=F(A1,2)" is also replaced; cells that no longer start with it are
				// left as they are.
				string originalFormula = string.Format("={0}", formula.ExpectedFormulaBeforeSave);

				// See if there's already a formula there
				if (string.IsNullOrEmpty(existingFormula) == false && existingFormula.StartsWith(originalFormula))
				{
					// If the formula has been overwritten, we'll need to reset the formula, as well as clean up the
					// cells used to paste data into
					if (formula.CleanUp != null)
					{
						formula.CleanUp();
					}

					cell.FormulaArray = formula.FormulaToSave;
				}
			}
			catch (Exception exception)
			{
				_logger.Log(LogLevel.Error, "Error while writing formula to excel | " + formula.FormulaToSave + " | " + exception.Message);
				throw;
			}
		}

		/// <summary>
		////  https://www.mrexcel.com/board/threads/detecting-when-user-saves-workbook.2242014/
		/// </summary>
		/// <param name="SaveAsUI"></param>
		/// <param name="Cancel"></param>
		private void ActiveWorkbook_BeforeSave(bool SaveAsUI, ref bool Cancel)
		{
			// Cancel is never set, so the save goes ahead after the formulas are rewritten.
			WriteFormulasToExcel();
		}

		#endregion Private Helpers
	}
}
