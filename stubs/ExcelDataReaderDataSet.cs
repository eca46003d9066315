/*
 * Stand-in for the AsDataSet extension of the package ExcelDataReader.DataSet, which the NuGet
 * registry here does not serve. It gives one DataTable per sheet, named after the sheet, with
 * every row of the sheet as a DataRow: no row is taken as the header.
 */
using System.Data;

namespace ExcelDataReader
{
    public static class ExcelDataReaderDataSetExtensions
    {
        public static DataSet AsDataSet(this IExcelDataReader reader)
        {
            var dataSet = new DataSet();
            do
            {
                var table = new DataTable(reader.Name);
                for (int i = 0; i < reader.FieldCount; i++)
                    table.Columns.Add("Column" + i, typeof(object));

                while (reader.Read())
                {
                    var values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    table.Rows.Add(values);
                }
                dataSet.Tables.Add(table);
            }
            while (reader.NextResult());
            return dataSet;
        }
    }
}
