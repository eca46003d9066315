/*
 * Builds an output workbook from a spreadsheet list of cows and a map of integer animal numbers to
 * codes built from the PDF. ProcessFiles reads the list's first sheet into Cow objects, copies the
 * template workbook next to the list file, then drives the installed spreadsheet application
 * through late-bound COM to write one row per cow. Each cow's number comes from its animal-number
 * cell or, failing that, from GetWorkNumber applied to its life number, and that number keys the
 * PDF lookup. Leftover template rows are blanked, the workbook is recalculated and saved, and the
 * COM objects are released even when an exception is thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ExcelDataReader;

namespace GalleRex
{
    public class ExcelProcessor
    {
        /// <summary>
        /// Derives a numeric key from a life number by keeping only its digits. With a DE prefix
        /// the last five digits are used, so "DE 0123456789" gives 56789; otherwise the four digits
        /// before the final one are used, so "NL 123456789" gives 5678. Blank input, or fewer than
        /// five digits, gives null.
        /// </summary>
        private static int? GetWorkNumber(string lifeNumber)
        {
            if (string.IsNullOrWhiteSpace(lifeNumber)) return null;

            string ln = lifeNumber.Trim().ToUpper();
            string digitsOnly = Regex.Replace(ln, @"\D", "");

            if (ln.StartsWith("DE"))
            {
                if (digitsOnly.Length >= 5)
                    return int.Parse(digitsOnly.Substring(digitsOnly.Length - 5));
            }
            else
            {
                if (digitsOnly.Length >= 5)
                    return int.Parse(digitsOnly.Substring(digitsOnly.Length - 5, 4));
            }
            return null;
        }

        public static Tuple<List<string>, int> ProcessFiles(string pdfFilename, string listExcelFilename, string basisExcelFilename, string outputFilename, Action<string> logFunc)
        {
            // Enable code pages for older Excel parsing (ExcelDataReader dependency)
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            // Used below as a map from integer animal number to code string; both lookups key into
            // it.
            var pdfData = PdfParser.ExtractPdfData(pdfFilename, logFunc);

            logFunc($"Lezen van Lijst Excel: {Path.GetFileName(listExcelFilename)}...");
            var cows = new List<Cow>();

            using (var stream = File.Open(listExcelFilename, FileMode.Open, FileAccess.Read))
            using (var reader = ExcelReaderFactory.CreateReader(stream))
            {
                var dataSet = reader.AsDataSet();
                var table = dataSet.Tables[0];

                // Fallback column positions, kept when no header in the first row matches.
                int idxKoenummer = 0, idxLevensnummer = 1, idxCode = 3;

                // Dynamic header check (basic implementation)
                if (table.Rows.Count > 0)
                {
                    for (int i = 0; i < table.Columns.Count; i++)
                    {
                        string h = table.Rows[0][i]?.ToString()?.ToLower().Trim() ?? "";
                        // Matching is by substring and a later column overwrites an earlier one,
                        // so the last header containing "dier" wins; "dier" is tested first, so a
                        // header containing both it and "code" counts as the animal column.
                        if (h.Contains("koenummer") || h.Contains("dier-nr") || h.Contains("dier")) idxKoenummer = i;
                        else if (h.Contains("levensnummer") || h.Contains("lev.nr")) idxLevensnummer = i;
                        else if (h.Contains("aaa") || h.Contains("code")) idxCode = i;
                    }
                }

                // Row 0 is always skipped as the header, even when none of its text matched.
                for (int i = 1; i < table.Rows.Count; i++)
                {
                    var row = table.Rows[i];
                    string lev = row[idxLevensnummer]?.ToString().Trim() ?? "";
                    // Rows without a life number are dropped and produce no output row.
                    if (string.IsNullOrEmpty(lev)) continue;

                    string dier = row[idxKoenummer]?.ToString().Trim() ?? "";
                    string code = row[idxCode]?.ToString().Trim() ?? "";

                    cows.Add(new Cow { DierNrRaw = dier, Levensnummer = lev, Aaa = code });
                }
            }
            logFunc($"-> {cows.Count} koeien gevonden in de Lijst Excel.");

            logFunc($"\nKopiëren van Basis Excel (sjabloon): {Path.GetFileName(basisExcelFilename)}...");

            // The output goes into the list file's folder; an existing file of that name is
            // replaced by a fresh copy of the template.
            string outputPath = Path.Combine(Path.GetDirectoryName(listExcelFilename), outputFilename);
            if (File.Exists(outputPath)) File.Delete(outputPath);
            File.Copy(basisExcelFilename, outputPath);

            dynamic excelApp = null;
            dynamic wb = null;
            dynamic ws1 = null;
            int updateCount = 0;
            var warnings = new List<string>();

            try
            {
                // Late binding om compile-dependency met Excel COM uit te sluiten; onder Mono maakt
                // CreateObject de klasse met ProgId "Excel.Application" (stubs/).
                excelApp = Microsoft.VisualBasic.Interaction.CreateObject("Excel.Application");
                excelApp.Visible = false;
                excelApp.DisplayAlerts = false;

                wb = excelApp.Workbooks.Open(Path.GetFullPath(outputPath));
                ws1 = wb.Sheets[1];

                int titleRow = 1;
                int colDier = -1, colLev = -1, colCode = -1;

                // Only the first 20 columns of row 1 are scanned, and titles must match exactly,
                // including case.
                for (int c = 1; c <= 20; c++)
                {
                    object valObj = ws1.Cells[titleRow, c].Value2;
                    string title = valObj?.ToString() ?? "";
                    if (title == "DIER-NR.") colDier = c;
                    else if (title == "NL-LEVENSNUMMER") colLev = c;
                    else if (title == "aAa-code") colCode = c;
                }

                // Throwing here still runs the finally block, which closes the workbook without
                // saving.
                if (colDier == -1 || colLev == -1 || colCode == -1)
                    throw new Exception("Kon de juiste kolommen niet vinden in het basisbestand.");

                int currentRow = 2;

                foreach (var cow in cows)
                {
                    int? dierNum = null;
                    string finalDier = "";

                    if (!string.IsNullOrEmpty(cow.DierNrRaw))
                    {
                        // Leading dots are removed and the remaining digits parsed, so ".0123"
                        // yields the key 123 but is written as "0123".
                        string dierClean = cow.DierNrRaw.TrimStart('.');
                        string dierDigits = Regex.Replace(dierClean, @"\D", "");
                        if (int.TryParse(dierDigits, out int parsedDier))
                            dierNum = parsedDier;
                        finalDier = dierClean;
                    }

                    // When the animal cell is empty or holds no digits, its text is discarded and
                    // the number derived from the life number is written instead, or nothing when
                    // none can be derived.
                    if (dierNum == null)
                    {
                        dierNum = GetWorkNumber(cow.Levensnummer);
                        finalDier = dierNum?.ToString() ?? "";
                    }

                    string currAAA = cow.Aaa;
                    string newAAA = currAAA;
                    string pdfCode = null;

                    // A second key, tried only when the animal number has no PDF entry.
                    int? levNum = GetWorkNumber(cow.Levensnummer);

                    // Defensieve check: zijn de gevonden pdf waardes in de dictionary?
                    if (dierNum != null && pdfData.ContainsKey(dierNum.Value))
                    {
                        pdfCode = pdfData[dierNum.Value];
                        // A warning is recorded only when the list already held a different,
                        // non-empty code; updateCount counts every PDF match, even one equal to
                        // the current code.
                        if (!string.IsNullOrEmpty(currAAA) && currAAA != pdfCode)
                            warnings.Add($"Dier {finalDier}: van {currAAA} naar {pdfCode}");

                        newAAA = pdfCode;
                        updateCount++;
                    }
                    else if (levNum != null && pdfData.ContainsKey(levNum.Value))
                    {
                        pdfCode = pdfData[levNum.Value];
                        if (!string.IsNullOrEmpty(currAAA) && currAAA != pdfCode)
                            warnings.Add($"Dier {finalDier}: van {currAAA} naar {pdfCode}");

                        newAAA = pdfCode;
                        updateCount++;
                    }

                    // Schrijf Dier nr (als tekst)
                    if (!string.IsNullOrEmpty(finalDier))
                        ws1.Cells[currentRow, colDier].Value2 = "'" + finalDier;

                    // Schrijf Levensnummer
                    ws1.Cells[currentRow, colLev].Value2 = cow.Levensnummer;

                    // Schrijf AAA
                    if (!string.IsNullOrEmpty(newAAA))
                        ws1.Cells[currentRow, colCode].Value2 = newAAA;

                    // Because empty animal numbers and codes are not written, those cells keep
                    // whatever the template held in this row.
                    currentRow++;
                }

                // Wis resterende rijen
                do
                {
                    // Starting just after the last written row, template rows are blanked until
                    // one has both an empty life number and an empty animal number, or until row
                    // 3000; a leftover code alone does not keep the loop going.
                    object levObj = ws1.Cells[currentRow, colLev].Value2;
                    object dierObj = ws1.Cells[currentRow, colDier].Value2;
                    if (string.IsNullOrEmpty(levObj?.ToString()) && string.IsNullOrEmpty(dierObj?.ToString()))
                        break;

                    ws1.Cells[currentRow, colDier].Value2 = "";
                    ws1.Cells[currentRow, colLev].Value2 = "";
                    ws1.Cells[currentRow, colCode].Value2 = "";
                    currentRow++;
                }
                while (currentRow <= 3000);

                // Opslaan Formules
                excelApp.Calculate();
                // The preceding Calculate recomputes formulas so the saved values reflect the new
                // rows; this is the only save, since the finally block closes without saving.
                wb.Save();

                logFunc($"\nKlaar! Er zijn in totaal {cows.Count} koeien gegenereerd in het nieuwe bestand.");
                logFunc($"Het nieuwe bestand is succesvol opgeslagen als:\n-> {outputFilename}");
            }
            finally
            {
                // Opruimen van Excel COM objecten
                if (wb != null) { wb.Close(false); if (System.Runtime.InteropServices.Marshal.IsComObject(wb)) System.Runtime.InteropServices.Marshal.ReleaseComObject(wb); }
                // Quit ends the hidden application instance, and releasing the COM references (real
                // COM objects only) followed by a forced collection and finalizer pass drops the
                // runtime's remaining hold on it.
                if (excelApp != null) { excelApp.Quit(); if (System.Runtime.InteropServices.Marshal.IsComObject(excelApp)) System.Runtime.InteropServices.Marshal.ReleaseComObject(excelApp); }
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }

            // Returns the code-change warnings together with the number of cows whose code came
            // from the PDF.
            return Tuple.Create(warnings, updateCount);
        }
    }
}
