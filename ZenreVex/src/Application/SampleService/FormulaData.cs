/*
 * Holds a column list and a URL as an IFormulaData implementation.
 */
using System.Collections.Generic;

namespace ZenreVex.Application.SampleService
{
	public class FormulaData : IFormulaData
	{
		public List<string> Columns { get; set; }

		public string Url { get; set; }
	}
}
