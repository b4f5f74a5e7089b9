// Stand-in for Excel-DNA's ExcelDna.Integration.CustomUI (ExcelRibbon, IRibbonUI, IRibbonControl):
// see README. The host (stubs/ExcelHost) reads the ribbon XML and calls the callbacks by name.
using System;

namespace ExcelDna.Integration.CustomUI
{
    public abstract class ExcelRibbon
    {
        /// <summary>Called by the host once Excel has started, after the ribbon's onLoad.</summary>
        public virtual void OnStartupComplete(ref Array custom)
        {
        }
    }

    public interface IRibbonUI
    {
        void Invalidate();
        void InvalidateControl(string ControlID);
    }

    public interface IRibbonControl
    {
        string Id { get; }
    }
}
