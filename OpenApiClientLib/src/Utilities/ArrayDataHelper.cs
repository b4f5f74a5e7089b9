using System;
using System.Collections.Generic;
using System.Linq;

namespace OpenApiClientLib.Utilities
{
    public static class ArrayDataHelper
    {
        /// <summary>
        /// This will remove empty rows and create a new array
        /// </summary>
        /// <param name="array">The array containing empty rows</param>
        /// <returns></returns>
        public static object[,] GetRefinedArray(this object[,] array)
        {
            // The result has one row fewer than the input, because input row 0 is never copied;
            // output row i holds input row i+1.
            object[,] refinedArray = new object[array.GetLength(0) - 1, array.GetLength(1)];
            List<int> emptyRows = new List<int>();

            int rows = array.GetLength(0);
            int columns = array.GetLength(1);
            for (int i = 0; i < rows - 1; i++)
            {
                bool isEmpty = true;
                for (int j = 0; j < columns; j++)
                {
                    // Every cell is stored as its string form, so numbers come back as text. Each
                    // cell must be non-null, because ToString is called on it.
                    refinedArray[i, j] = array[i + 1, j].ToString();
                    if (isEmpty && !string.IsNullOrEmpty(array[i + 1, j].ToString()))
                        isEmpty = false;
                }
                // A row counts as empty only when every cell's text is empty. Indexes refer to
                // rows of refinedArray, not of the input.
                if (isEmpty)
                    emptyRows.Add(i);
            }

            if (emptyRows.Count > 0)
                refinedArray = GetRefinedArray(refinedArray, emptyRows);
            return refinedArray;
        }

        /// <summary>
        /// This is a private function which removes out the empty rows containing no entity
        /// </summary>
        /// <param name="array">The array from which to remove empty rows</param>
        /// <param name="emptyRowIndexes">The indexes of empty rows to be removed</param>
        /// <returns></returns>
        private static object[,] GetRefinedArray(object[,] array, List<int> emptyRowIndexes)
        {
            // When every remaining row is empty, this returns null, not a zero-row array.
            if (array.GetLength(0) - emptyRowIndexes.Count <= 0)
                return null;
            object[,] refinedArray = new object[array.GetLength(0) - emptyRowIndexes.Count, array.GetLength(1)];
            int newArrayRowCounter = 0;

            int rows = array.GetLength(0);
            int columns = array.GetLength(1);
            for (int i = 0; i < rows; i++)
            {
                // Rows not listed are copied in their original order, closing the gaps.
                if (!emptyRowIndexes.Contains(i))
                {
                    for (int j = 0; j < columns; j++)
                    {
                        refinedArray[newArrayRowCounter, j] = array[i, j];
                    }
                    newArrayRowCounter++;
                }
            }
            return refinedArray;
        }
    }
}
