/*
 * Turns a report into a map from cow number to a three-digit code made only of the digits 1 to 6.
 * ExtractPdfData is the entry point: a path ending in .csv, in any case, goes to ExtractCsvData,
 * and any other path is opened as a PDF and scanned word by word. Both methods report progress
 * through the supplied callback and log read errors instead of throwing them. They return whatever
 * was collected before a failure, so a broken file gives an empty or partial map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;

namespace GalleRex
{
    public class PdfParser
    {
        public static Dictionary<int, string> ExtractCsvData(string csvPath, Action<string> logFunc)
        {
            var results = new Dictionary<int, string>();
            logFunc("Lezen van CSV: " + Path.GetFileName(csvPath) + "...");

            try
            {
                // Example: the header "Werknummer;aAa" is lowercased, picks ';' and gives tagIdx 0
                // and aaaIdx 1. The row "NL 0042;3-1-5" then yields tag "0042" and code "315",
                // stored as 42 → "315".
                var lines = File.ReadAllLines(csvPath);
                if (lines.Length == 0) return results;

                string headerLine = lines[0].ToLower();
                char delimiter = headerLine.Contains(';') ? ';' : ',';
                var headers = headerLine.Split(delimiter).Select(h => h.Trim()).ToList();

                int tagIdx = -1, aaaIdx = -1;
                for (int i = 0; i < headers.Count; i++)
                {
                    // A later matching column overrides an earlier one, and a header holding both
                    // a tag word and "aaa" counts as the tag column.
                    if (headers[i].Contains("tag") || headers[i].Contains("werknummer") || headers[i].Contains("cow")) tagIdx = i;
                    else if (headers[i].Contains("aaa") || headers[i].Contains("triple")) aaaIdx = i;
                }

                if (tagIdx == -1 || aaaIdx == -1)
                {
                    logFunc("Waarschuwing: Kon 'tag' en 'aAa' kolommen niet vinden. Ga er vanuit dat kolom 1=tag, 2=aAa.");
                    tagIdx = 0; aaaIdx = 1;
                }

                for (int i = 1; i < lines.Length; i++)
                {
                    var parts = lines[i].Split(delimiter);
                    if (parts.Length > Math.Max(tagIdx, aaaIdx))
                    {
                        string rawTag = parts[tagIdx].Trim();
                        string rawAaa = parts[aaaIdx].Trim();

                        string tag = Regex.Replace(rawTag, @"\D", "");
                        string aaa = Regex.Replace(rawAaa, @"\D", "");

                        if (!string.IsNullOrEmpty(tag) && aaa.Length == 3 && aaa.All(c => "123456".Contains(c)))
                        {
                            if (int.TryParse(tag, out int cowInt))
                            {
                                // A repeated cow number keeps the code from the last row.
                                results[cowInt] = aaa;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logFunc("Fout bij lezen CSV: " + ex.Message);
            }

            logFunc($"-> {results.Count} koeien (aAa-codes) gevonden in het CSV bestand.");
            return results;
        }

        public static Dictionary<int, string> ExtractPdfData(string pdfPath, Action<string> logFunc)
        {
            if (pdfPath.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
            {
                return ExtractCsvData(pdfPath, logFunc);
            }

            var results = new Dictionary<int, string>();
            logFunc("Lezen van PDF: " + Path.GetFileName(pdfPath) + "...");

            try
            {
                using var document = PdfDocument.Open(pdfPath);
                var regexAaa = new Regex(@"^[1-6]{3}$", RegexOptions.Compiled);

                foreach (var page in document.GetPages())
                {
                    var words = page.GetWords().Select(w => w.Text.Trim()).ToList();

                    // Stops one word short of the end because each word is paired with the word
                    // after it.
                    for (int i = 0; i < words.Count - 1; i++)
                    {
                        string potentialTag = words[i];
                        string nextWord = words[i + 1];

                        if (regexAaa.IsMatch(nextWord))
                        {
                            // Keeps only the text after the last hyphen, so "BE-1234" gives
                            // "1234". More than six digits, as in "123456789", is rejected below.
                            string tagPart = potentialTag.Contains("-") ? potentialTag.Substring(potentialTag.LastIndexOf('-') + 1) : potentialTag;
                            
                            tagPart = Regex.Replace(tagPart, @"\D", "");
                            
                            if (!string.IsNullOrEmpty(tagPart) && tagPart.Length <= 6 && int.TryParse(tagPart, out int cowInt))
                            {
                                results[cowInt] = nextWord;
                                // Skips the code word so it is not tried as the tag of the next
                                // pair.
                                i++;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logFunc("Fout bij lezen PDF: " + ex.Message);
            }

            logFunc($"-> {results.Count} koeien (aAa-codes) gevonden in de PDF.");
            return results;
        }
    }
}
