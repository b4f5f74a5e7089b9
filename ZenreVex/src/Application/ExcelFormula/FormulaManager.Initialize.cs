namespace ZenreVex.Application.ExcelFormula
{
	public partial class FormulaManager
	{
		/// <summary>
		/// Watches the active workbook, so its formulas are written back before it is saved.
		/// </summary>
		private void Initialize()
		{
			_currentWorkbook = Application.ActiveWorkbook;
			_currentWorkbook.BeforeSave += ActiveWorkbook_BeforeSave;
		}
	}
}
