/*
 * Keeps one subscription's quote fields tied to an Excel cell. The constructor copies symbol,
 * amount, bid and ask from a dynamic snapshot into an ExpandoObject, Merge later overwrites only
 * bid and ask, and GetValues returns the four fields as a one-row array.
 */
using System;
using System.Dynamic;
using ExcelDna.Integration;

namespace ZenreVex.Application
{
    internal class SubscriptionData
    {
        public ExcelReference OriginCellReference { get; private set; }

        public ExcelReference DataCellReference { get; private set; }

        public string ReferenceId { get; private set; }

        public dynamic Data { get; private set; }

        public SubscriptionData(string referenceId, dynamic snapshot, ExcelReference originCell)
        {
            if (referenceId == null)
            {
                throw new ArgumentNullException("referenceId");
            }

            if (snapshot == null)
            {
                throw new ArgumentNullException("snapshot");
            }

            if (originCell == null)
            {
                throw new ArgumentNullException("originCell");
            }

            ReferenceId = referenceId;
            Data = MapFromSnapshot(snapshot);
            OriginCellReference = originCell;
            // The data cell is a single cell on the origin's row and sheet, one column right of
            // its first column; for an origin starting at column 2 it is column 3.
            DataCellReference = new ExcelReference(originCell.RowFirst, originCell.RowFirst, originCell.ColumnFirst + 1, originCell.ColumnFirst + 1, originCell.SheetId);
        }

        private static object MapFromSnapshot(dynamic snapshot)
        {
            dynamic dataObject = new ExpandoObject();

            // A missing member or a value that will not convert makes these casts throw at
            // runtime.
            dataObject.Symbol = (string)snapshot.DisplayAndFormat.Symbol;
            dataObject.Amount = (double)snapshot.Snapshot.Amount;
            dataObject.Bid = (double)snapshot.Snapshot.Quote.Bid;
            dataObject.Ask = (double)snapshot.Snapshot.Quote.Ask;

            return dataObject;
        }

        public void Merge(dynamic update)
        {
            if (Data != null)
            {
                // Only the first update entry is read; symbol and amount keep their snapshot
                // values.
                Data.Bid = (double)update[0].Data.Quote.Bid;
                Data.Ask = (double)update[0].Data.Quote.Ask;
            }
        }

        public object[,] GetValues()
        {
            var result = new object[1, 4];

            result[0,0] = Data.Symbol;
            result[0, 1] = Data.Amount;
            result[0, 2] = Data.Bid;
            result[0, 3] = Data.Ask;

            return result;
        }
    }
}
