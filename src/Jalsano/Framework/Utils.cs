using System;
using System.Collections;
using System.Data;
using System.Reflection;
using System.Text;

namespace Jalsano.Framework.Utils
{
    public class ListConvertor
    {
        /// <summary>
        /// Builds a DataSet of one table with a column for each public property of the given type
        /// and a row for each item of the list.
        /// </summary>
        public static DataSet ConvertToDataSet(Type type, IList list)
        {
            DataSet dataSet = new DataSet();
            DataTable table = new DataTable(type.Name);
            PropertyInfo[] properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (PropertyInfo property in properties)
            {
                table.Columns.Add(property.Name, property.PropertyType);
            }
            foreach (object item in list)
            {
                DataRow row = table.NewRow();
                foreach (PropertyInfo property in properties)
                {
                    row[property.Name] = property.GetValue(item, null) ?? DBNull.Value;
                }
                table.Rows.Add(row);
            }
            dataSet.Tables.Add(table);
            return dataSet;
        }
    }

    public class EncryptDecrypt
    {
        public static string base64Decode(string data)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(data));
        }
    }
}
