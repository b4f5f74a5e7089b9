/*
 * Describes one cell whose array formula is swapped from ExpectedFormulaBeforeSave to
 * FormulaToSave, with CleanUp run first when set.
 */
using Microsoft.Office.Interop.Excel;
using System;

namespace ZenreVex.Application.ExcelFormula
{
	public class FormulaModel
	{
		public string FormulaToSave
		{
			get;
			set;
		}

		public string ExpectedFormulaBeforeSave
		{
			get;
			set;
		}

		public Range CellReference
		{
			get;
			set;
		}

		public Action CleanUp { get; set; }
	}
}
