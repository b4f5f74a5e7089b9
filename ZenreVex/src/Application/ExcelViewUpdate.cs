/*
 * Pairs an Excel range reference with the values to write there.
 */
using ExcelDna.Integration;

namespace ZenreVex.Application
{
    public class ExcelViewUpdate
    {
        public ExcelReference ExcelReference { get; set; }

        public object[,] Values { get; set; }
    }
}
