/*
 * Offsets a range's first cell down by the inserted row count when that range starts below
 * currentRange.
 */
using Microsoft.Office.Interop.Excel;

namespace ZenreVex.Application
{
    public partial class UserDefinedFunctions
    {
        private sealed partial class RangeShiftContext
        {
            internal Range currentRange;
            internal int numberOfRowsInserted;

            internal void ShiftRangeBelowInsertedRows(Range range)
            {
                int currentRow = currentRange.Cells[1, 1].Row;
                // Example: currentRange at row 5, range at row 8 and 3 rows inserted gives row 11,
                // while ranges at or above row 5 stay put.
                if (range.Cells[1, 1].Row > currentRow)
                {
                    range = range.Cells[1, 1].Offset[numberOfRowsInserted, 0];
                }
            }
        }
    }
}
