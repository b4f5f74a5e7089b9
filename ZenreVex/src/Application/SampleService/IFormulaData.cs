/*
 * Holds a formula's url together with its list of column names.
 */
using System.Collections.Generic;

namespace ZenreVex.Application.SampleService
{
    public interface IFormulaData
    {
        string Url { get; set; }

        List<string> Columns { get; set; }
    }
}
