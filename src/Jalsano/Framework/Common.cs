using System;
using System.IO;

namespace Jalsano.Framework
{
    /// <summary>
    /// Safe conversions and file helpers shared by the import. Each conversion gives the type's
    /// default when the value is empty, DBNull or not of the type.
    /// </summary>
    public class Common
    {
        public static int ConvertToInt(object value)
        {
            int result;
            int.TryParse(Convert.ToString(value), out result);
            return result;
        }

        public static short ConvertToShort(object value)
        {
            short result;
            short.TryParse(Convert.ToString(value), out result);
            return result;
        }

        public static double ConvertToDouble(object value)
        {
            double result;
            double.TryParse(Convert.ToString(value), out result);
            return result;
        }

        public static string ConvertToString(object value)
        {
            return value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value);
        }

        public static DateTime ConvertToDateTime(object value)
        {
            DateTime result;
            DateTime.TryParse(Convert.ToString(value), out result);
            return result;
        }

        /// <summary>
        /// Deletes each of the given files that exists; empty names are passed over.
        /// </summary>
        public static void DeleteUploadedFiles(string[] files)
        {
            foreach (string file in files)
            {
                if (!string.IsNullOrEmpty(file) && File.Exists(file))
                {
                    File.Delete(file);
                }
            }
        }
    }

    public enum FormType
    {
        FORM16 = 1,
        FORM26 = 2,
        FORM13 = 13
    }

    public enum Month
    {
        Select = 0,
        January = 1,
        February = 2,
        March = 3,
        April = 4,
        May = 5,
        June = 6,
        July = 7,
        August = 8,
        September = 9,
        October = 10,
        November = 11,
        December = 12
    }

    public enum Quarter
    {
        Q1 = 1,
        Q2 = 2,
        Q3 = 3,
        Q4 = 4
    }

    public enum Status
    {
    }

    public enum ModeOfPayment
    {
    }

    public enum RoundOff
    {
    }
}
