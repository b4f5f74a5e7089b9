// Stand-in for the VBA editor's object model (Microsoft.Vbe.Interop: VBProject, VBComponents,
// CodeModule): see README. Each sheet and the workbook have a code module whose lines are kept in
// memory; procedures are found from their Sub/Function/Property and End lines. No VBA is run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;

namespace Microsoft.Vbe.Interop
{
    /// <summary>
    /// Keeps each module's code as an in-memory list of lines and finds procedures by scanning for
    /// their opening and End lines; the only procedure kind is vbext_pk_Proc and the ProcKind
    /// arguments are ignored, unlike the VBA editor, which also has Get, Let and Set kinds for
    /// property procedures.
    /// </summary>
    public enum vbext_ProcKind { vbext_pk_Proc = 0 }

    public class VBProject
    {
        private readonly Workbook _book;

        internal VBProject(Workbook book) => _book = book;

        public VBComponents VBComponents => new VBComponents(_book);
    }

    public class VBComponents
    {
        private readonly Workbook _book;

        internal VBComponents(Workbook book) => _book = book;

        /// <summary>"ThisWorkbook" or a sheet's code name.</summary>
        public VBComponent Item(object index)
        {
            // A numeric index finds no component here and raises the subscript error, unlike the
            // VBA editor, which also accepts a position.
            var name = index as string;
            if (string.Equals(name, "ThisWorkbook", StringComparison.OrdinalIgnoreCase)) return new VBComponent(_book.ThisWorkbook);
            var sheet = _book.Sheets.FirstOrDefault(s => string.Equals(s.CodeName, name, StringComparison.OrdinalIgnoreCase));
            return new VBComponent(sheet?.Module ?? throw Engine.ComError("Subscript out of range", unchecked((int)0x8002000B)));
        }
    }

    public class VBComponent
    {
        internal VBComponent(CodeModule module) => CodeModule = module;

        public CodeModule CodeModule { get; }
    }

    public class CodeModule
    {
        private static readonly Regex Start = new Regex(@"^\s*(?:(?:Public|Private|Friend)\s+)?(?:Static\s+)?(?:Sub|Function|Property\s+(?:Get|Let|Set))\s+(\w+)", RegexOptions.IgnoreCase);
        private static readonly Regex End = new Regex(@"^\s*End\s+(?:Sub|Function|Property)\b", RegexOptions.IgnoreCase);
        internal readonly List<string> Lines = new List<string>();

        public int CountOfLines => Lines.Count;

        /// <summary>The lines before the first procedure.</summary>
        public int CountOfDeclarationLines => Procedures().Select(p => p.First - 1).DefaultIfEmpty(Lines.Count).First();

        public void InsertLines(int Line, string Code)
        {
            Lines.InsertRange(Math.Min(Line - 1, Lines.Count), Code.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None));
        }

        public string get_ProcOfLine(int Line, out vbext_ProcKind ProcKind)
        {
            ProcKind = vbext_ProcKind.vbext_pk_Proc;
            return Procedures().FirstOrDefault(p => p.Start <= Line && Line <= p.Last).Name;
        }

        public int get_ProcStartLine(string ProcName, vbext_ProcKind ProcKind) => Find(ProcName).Start;

        public int get_ProcCountLines(string ProcName, vbext_ProcKind ProcKind)
        {
            var p = Find(ProcName);
            return p.Last - p.Start + 1;
        }

        internal bool HasProcedure(string name) => Procedures().Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        private (string Name, int Start, int First, int Last) Find(string name) =>
            Procedures().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) is var p && p.Name != null
                ? p
                : throw Engine.ComError("Sub or Function not defined");

        /// <summary>
        /// Each procedure with its start (the line after the previous one's end, as the VBA editor
        /// counts), its Sub/Function line and its last line (trailing lines go to the last one).
        /// </summary>
        private List<(string Name, int Start, int First, int Last)> Procedures()
        {
            var result = new List<(string Name, int Start, int First, int Last)>();
            string name = null;
            var first = 0;
            var start = 1;
            for (var i = 1; i <= Lines.Count; i++)
            {
                var match = Start.Match(Lines[i - 1]);
                if (name == null && match.Success)
                {
                    name = match.Groups[1].Value;
                    first = i;
                }
                else if (name != null && End.IsMatch(Lines[i - 1]))
                {
                    result.Add((name, result.Count == 0 ? first : start, first, i));
                    start = i + 1;
                    name = null;
                }
            }
            if (result.Count > 0 && result[result.Count - 1].Last < Lines.Count)
                result[result.Count - 1] = (result[result.Count - 1].Name, result[result.Count - 1].Start, result[result.Count - 1].First, Lines.Count);
            return result;
        }
    }
}
