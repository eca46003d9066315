/*
 * One row of the cow list as ExcelProcessor reads it: the animal number as written in the list,
 * the life number and the current aAa code.
 */
namespace GalleRex
{
    public class Cow
    {
        public string DierNrRaw { get; set; } = "";
        public string Levensnummer { get; set; } = "";
        public string Aaa { get; set; } = "";
    }
}
