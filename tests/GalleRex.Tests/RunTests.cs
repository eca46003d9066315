/*
 * Tests that drive ExcelProcessor.ProcessFiles and PdfParser.ExtractPdfData end to end on real
 * .xls, .csv and .pdf files built in a temporary folder, then read the written output back as text
 * rows to compare. xUnit makes a new instance for each test, so every test gets its own folder,
 * removed again in Dispose. The shipped basis.xls is read from the test output directory, and a
 * test that must change it copies it into the folder first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace GalleRex.Tests
{
    public class RunTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID-named folder per instance keeps tests from sharing the fixed names
        /// lijst.xls, rapport.csv and uit.xls.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        private readonly string shippedBasis = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "basis.xls");
        private readonly List<string> log = new List<string>();

        /// <summary>
        /// The recursive delete also removes the output workbook the run wrote into the folder.
        /// </summary>
        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>Writes rows of text into the first sheet of path, from row index firstRow, opening the file when it exists.</summary>
        private static void WriteRows(string path, int firstRow, params string[][] rows)
        {
            IWorkbook book;
            // The input stream is closed when this using statement ends, so the book is in memory
            // before File.Create below truncates the same path; this lets List write titles and
            // rows in two calls.
            if (File.Exists(path)) using (var input = File.OpenRead(path)) book = new HSSFWorkbook(input);
            else book = new HSSFWorkbook();
            // A new HSSFWorkbook has no sheets, so the first call on a missing file creates one.
            var sheet = book.NumberOfSheets > 0 ? book.GetSheetAt(0) : book.CreateSheet("Blad1");
            for (int r = 0; r < rows.Length; r++)
            {
                var row = sheet.CreateRow(firstRow + r);
                // Every cell is stored as a string, so numbers such as "77" or "111" arrive as
                // text cells, not numeric ones.
                for (int c = 0; c < rows[r].Length; c++) row.CreateCell(c).SetCellValue(rows[r][c]);
            }
            using var output = File.Create(path);
            book.Write(output);
        }

        /// <summary>The output's first sheet as text, "animal|life number|code" per row after the titles.</summary>
        private static List<string> ReadOutput(string path)
        {
            using var input = File.OpenRead(path);
            var sheet = new HSSFWorkbook(input).GetSheetAt(0);
            var formatter = new DataFormatter();
            var lines = new List<string>();
            // Starting at index 1 skips the title row, and row?. keeps a missing row from
            // throwing.
            for (int r = 1; r <= sheet.LastRowNum; r++)
            {
                var row = sheet.GetRow(r);
                lines.Add(string.Join("|", formatter.FormatCellValue(row?.GetCell(0)), formatter.FormatCellValue(row?.GetCell(1)), formatter.FormatCellValue(row?.GetCell(2))));
            }
            return lines;
        }

        /// <summary>
        /// Puts the title row at index 0 and the cows from index 1 into lijst.xls.
        /// </summary>
        private string List(params string[][] cows)
        {
            string list = Path.Combine(dir, "lijst.xls");
            WriteRows(list, 0, new[] { "Koenummer", "Levensnummer", "Naam", "aAa" });
            WriteRows(list, 1, cows);
            return list;
        }

        /// <summary>
        /// Expects "NL 0123" to match ".0123" with 3-1-5 written as 315 and Clara to get 456 from
        /// her life number. Only Dora counts as a warning, since her code moves from 111 to 444,
        /// while Clara's 222 is unchanged and Bella had none. The cow without a life number is not
        /// counted, which gives 3, and the fourth preloaded basis row must come out blank as "||".
        /// </summary>
        [Fact]
        public void CsvRunFillsCodesWarnsOnChangesAndBlanksLeftoverRows()
        {
            string csv = Path.Combine(dir, "rapport.csv");
            File.WriteAllLines(csv, new[] { "Werknummer;aAa", "NL 0123;3-1-5", "456;222", "77;444" });
            string list = List(
                new[] { ".0123", "NL 111101234", "Bella", "" },
                new[] { "", "NL 100004567", "Clara", "222" },
                new[] { "77", "NL 100000770", "Dora", "111" },
                new[] { "88", "", "Zonder levensnummer", "" });
            string basis = Path.Combine(dir, "basis.xls");
            File.Copy(shippedBasis, basis);
            // Four old rows are preloaded so there is one row more than the cows written.
            WriteRows(basis, 1, new[] { "1", "NL 1", "111" }, new[] { "2", "NL 2", "111" }, new[] { "3", "NL 3", "111" }, new[] { "4", "NL 4", "111" });

            var result = ExcelProcessor.ProcessFiles(csv, list, basis, "uit.xls", log.Add);

            Assert.Equal(new[] { "Dier 77: van 111 naar 444" }, result.Item1);
            Assert.Equal(3, result.Item2);
            var rows = ReadOutput(Path.Combine(dir, "uit.xls"));
            Assert.Equal(new[] { "0123|NL 111101234|315", "456|NL 100004567|222", "77|NL 100000770|444", "||" }, rows.GetRange(0, 4));
        }

        [Fact]
        public void PdfRunPairsTagWordWithCode()
        {
            var builder = new PdfDocumentBuilder();
            var font = builder.AddStandard14Font(Standard14Font.Helvetica);
            // The single text line puts the tag NL-0042 next to the number 315 on the same line.
            builder.AddPage(PageSize.A4).AddText("Koe NL-0042 315 einde", 12, new PdfPoint(25, 700), font);
            string pdf = Path.Combine(dir, "rapport.pdf");
            File.WriteAllBytes(pdf, builder.Build());
            string list = List(new[] { "42", "NL 100000420", "Emma", "" });

            // The output is read back from dir, the folder holding the report and the list.
            var result = ExcelProcessor.ProcessFiles(pdf, list, shippedBasis, "uit.xls", log.Add);

            Assert.Equal(1, result.Item2);
            Assert.Equal("42|NL 100000420|315", ReadOutput(Path.Combine(dir, "uit.xls"))[0]);
        }

        /// <summary>
        /// Neither header names a known column, so the first two comma-separated columns are used:
        /// 3-1-5 becomes 315, and 789 and 12 are dropped, with a warning in the log.
        /// </summary>
        [Fact]
        public void CsvWithoutKnownHeadersFallsBackToFirstTwoCommaColumns()
        {
            string csv = Path.Combine(dir, "rapport.csv");
            File.WriteAllLines(csv, new[] { "nummer,waarde", "42,3-1-5", "43,789", "44,12" });

            var codes = PdfParser.ExtractPdfData(csv, log.Add);

            Assert.Equal(new Dictionary<int, string> { [42] = "315" }, codes);
            Assert.Contains(log, l => l.StartsWith("Waarschuwing"));
        }

        /// <summary>
        /// Frida has no animal number, so her DE life number has to yield 56789. Greta keeps 9 but
        /// takes 654 through her life number, since the report has no 9.
        /// </summary>
        [Fact]
        public void WorkNumberComesFromDeLifeNumberAndFromLifeNumberWhenAnimalNumberMisses()
        {
            string csv = Path.Combine(dir, "rapport.csv");
            File.WriteAllLines(csv, new[] { "cow;aaa", "56789;123", "456;654" });
            string list = List(
                new[] { "", "DE 0123456789", "Frida", "" },
                new[] { "9", "NL 100004567", "Greta", "" });

            var result = ExcelProcessor.ProcessFiles(csv, list, shippedBasis, "uit.xls", log.Add);

            Assert.Equal(2, result.Item2);
            Assert.Equal(new[] { "56789|DE 0123456789|123", "9|NL 100004567|654" }, ReadOutput(Path.Combine(dir, "uit.xls")));
        }

        [Fact]
        public void BasisWithoutTitlesStopsTheRun()
        {
            string csv = Path.Combine(dir, "rapport.csv");
            File.WriteAllLines(csv, new[] { "tag;aaa", "42;315" });
            string basis = Path.Combine(dir, "leeg.xls");
            WriteRows(basis, 0, new[] { "DIER", "LEVENSNUMMER", "code" });

            // Assert.Throws checks the exact type, so only a plain Exception passes, not a
            // subclass.
            var error = Assert.Throws<Exception>(() => ExcelProcessor.ProcessFiles(csv, List(new[] { "42", "NL 100000420", "Emma", "" }), basis, "uit.xls", log.Add));

            Assert.Equal("Kon de juiste kolommen niet vinden in het basisbestand.", error.Message);
        }
    }
}
