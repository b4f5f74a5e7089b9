/*
 * Pairs a source and target ListBox with the ButtonType of a move.
 */
using System.Windows.Forms;

namespace ZenreVex.Application.CTP.MVP
{
   public class MoveItems
   {
      public ListBox From { get; set; }
      public ListBox To { get; set; }
      public ButtonType Button { get; set; }
   }
}
