/*
 * Stand-in for Microsoft Excel, the spreadsheet host that ExcelProcessor drives through late-bound
 * COM on Windows and that these machines lack. It carries the ProgId "Excel.Application", so that
 * CreateObject under Mono makes it, and holds only the members ExcelProcessor calls. The work on
 * the .xls file is real and done through NPOI: open, read and write cells, recalculate formulas,
 * save. As in Excel, cells are 1-based, a value set with a leading apostrophe is stored as text
 * without it, a numeric string is stored as a number and an empty string clears the cell.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using NPOI.SS.UserModel;

namespace Excel
{
    [ProgId("Excel.Application")]
    public class Application
    {
        public bool Visible { get; set; }
        public bool DisplayAlerts { get; set; }
        public Workbooks Workbooks { get; } = new Workbooks();

        public void Calculate()
        {
            foreach (var wb in Workbooks.Items)
                wb.Book.GetCreationHelper().CreateFormulaEvaluator().EvaluateAll();
        }

        // Nothing runs in the background to end: workbooks are read into memory when opened.
        public void Quit() { }
    }

    public class Workbooks
    {
        internal readonly List<Workbook> Items = new List<Workbook>();

        public Workbook Open(string path)
        {
            var wb = new Workbook(this, path);
            Items.Add(wb);
            return wb;
        }
    }

    public class Workbook
    {
        private readonly Workbooks owner;
        private readonly string path;
        internal readonly IWorkbook Book;

        internal Workbook(Workbooks owner, string path)
        {
            this.owner = owner;
            this.path = path;
            using (var stream = File.OpenRead(path))
                Book = WorkbookFactory.Create(stream);
            Sheets = new Sheets(Book);
        }

        public Sheets Sheets { get; }

        public void Save()
        {
            using (var stream = File.Create(path))
                Book.Write(stream);
        }

        // Changes not saved before are dropped, whatever saveChanges says.
        public void Close(bool saveChanges)
        {
            Book.Close();
            owner.Items.Remove(this);
        }
    }

    public class Sheets
    {
        private readonly IWorkbook book;

        internal Sheets(IWorkbook book) { this.book = book; }

        public Worksheet this[int index] => new Worksheet(book.GetSheetAt(index - 1));
    }

    public class Worksheet
    {
        internal Worksheet(ISheet sheet) { Cells = new Range(sheet, 1, 1); }

        public Range Cells { get; }
    }

    public class Range
    {
        private readonly ISheet sheet;
        private readonly int row, column;

        internal Range(ISheet sheet, int row, int column)
        {
            this.sheet = sheet;
            this.row = row;
            this.column = column;
        }

        public Range this[int rowOffset, int columnOffset] => new Range(sheet, row + rowOffset - 1, column + columnOffset - 1);

        public object? Value2
        {
            get
            {
                var cell = sheet.GetRow(row - 1)?.GetCell(column - 1);
                if (cell == null) return null;
                var type = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
                switch (type)
                {
                    case CellType.Numeric: return cell.NumericCellValue;
                    case CellType.String: return cell.StringCellValue;
                    case CellType.Boolean: return cell.BooleanCellValue;
                    default: return null;
                }
            }
            set
            {
                var cells = sheet.GetRow(row - 1) ?? sheet.CreateRow(row - 1);
                var cell = cells.GetCell(column - 1) ?? cells.CreateCell(column - 1);
                string text = System.Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
                if (text.Length == 0) cell.SetBlank();
                else if (text.StartsWith("'")) cell.SetCellValue(text.Substring(1));
                else if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)) cell.SetCellValue(number);
                else cell.SetCellValue(text);
            }
        }
    }
}
