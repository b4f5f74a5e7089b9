/*
 * Declares a visitor given an Excel reference plus link and source strings.
 */
using ExcelDna.Integration;

namespace ZenreVex.Hyperlinks
{
    public interface IHyperlinkVisitor
    {
        void Visit(ExcelReference target, string links, string source);
    }
}
