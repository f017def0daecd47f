/*
 * Helpers for the bulk import form. They check an uploaded file of caret-separated rows, validate
 * single fields against fixed rules or against the selected financial year and month or quarter,
 * unpack a zip that holds one entry, and write collected errors to XML and HTML beside the
 * imported file. They also hand out running serial numbers and generated references. btnLoad_Click
 * copies the month and year choices into selectedMonth and selectedFinYear before the background
 * worker starts, and the date checks read those fields. The number generators keep their counters
 * in form fields, so each result depends on the calls before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.IO;
using System.Data;
using System.Reflection;
using System.Xml;
using System.Xml.Xsl;
using Jalsano.Framework;
using Jalsano.Framework.Utils;
using System.Xml.XPath;

using Jalsano.TDS.BusinessObjects.Users;
using Jalsano.TDS.BusinessObjects;
using System.ComponentModel;





namespace SeldeNix
{
    public partial class SeldeNix : System.Windows.Forms.Form
    {
        /// <summary>
        /// Maps a month number string to its quarter, with April through June as quarter 1 and
        /// January through March as quarter 4. For example, "11" gives 3 and "2" gives 4. The match
        /// is on exact text, so "04", an empty string or null falls through every case and keeps
        /// the starting value of 1.
        /// </summary>
        private short GetQuarter(string month)
        {
            short monthQuarter = 1;
            switch(month)
            {
                case "4":
                case "5":
                case "6":
                    monthQuarter = 1;
                    break;
                case "7":
                case "8":
                case "9":
                    monthQuarter = 2;
                    break;
                case "10":
                case "11":
                case "12":
                    monthQuarter = 3;
                    break;
                case "1":
                case "2":
                case "3":
                    monthQuarter = 4;
                    break;

            }

            return monthQuarter;
            }
        /// <summary>
        /// Fetches the default settings again on every call. A quarter counts as locked only when
        /// the settings exist and the lock flag for that quarter is set. Null settings or a Quarter
        /// value outside Q1 to Q4 give false.
        /// </summary>
        private bool IsQuarterLocked(Quarter quarter)
        {
            bool hasQuarterLocked = false;
            DefaultSettings defSetting = bulkImp.GetDefaultSettings();
            if (defSetting != null)
            {
                switch (quarter)
                {
                    case Quarter.Q1:
                        if (defSetting.LockQ1) hasQuarterLocked = true;
                        break;
                    case Quarter.Q2:
                        if (defSetting.LockQ2) hasQuarterLocked = true;
                        break;
                    case Quarter.Q3:
                        if (defSetting.LockQ3) hasQuarterLocked = true;
                        break;
                    case Quarter.Q4:
                        if (defSetting.LockQ4) hasQuarterLocked = true;
                        break;
                }
            }
            return hasQuarterLocked;
        }
        

        /// <summary>
        /// Creates the directory only when it is missing, so calling it for an existing path
        /// changes nothing.
        /// </summary>
        private void CreateFolder(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        /// <summary>
        /// Loads the whole import file into the shared allLines field and reports through the out
        /// flag whether every row has the expected shape. Rows with the wrong column count are only
        /// collected, so one pass reports all of them. An empty file or a blank row stops at once
        /// with a message box instead. When any column-count error was collected, the error files
        /// are written, HasError is set and allLines is set back to null, so later steps have no
        /// rows to read.
        /// </summary>
        private void ValideFileStructure(string filePath, out bool hasValidStruct)
        {
            hasValidStruct = true;
            string[] charToSplit = new string[] { "^" };
            WriteLog("Reading All Lines From File");
            // Every later row check and the returned state work on this field. The lines it holds
            // are the ones that get the non-printable characters removed below.
            allLines = File.ReadAllLines(filePath);
            WriteLog("After Reading All Lines From File");
            if (allLines.Length < 1)
            {
                MessageBox.Show("No Record(s) available to Import");
                hasValidStruct = false;
                return;
            }
            else
            {

                List<ErrorList> errorlist = new List<ErrorList>();
                WriteLog("Before Validating");

                for (int row = 0; row < allLines.Length; row++)
                {
                    // The row is split before its characters are stripped, so the column count is
                    // taken from the raw line. StringSplitOptions.None keeps empty fields, so
                    // "a^^b" still counts as 3 columns.
                    string[] columnValue = allLines[row].Split(charToSplit, StringSplitOptions.None);

                    // Removes every character outside the printable ASCII range from space to
                    // tilde, including tabs. The cleaned text is written back into allLines.
                    if (Regex.IsMatch(allLines[row], @"[^\u0020-\u007E]"))
                    {
                        allLines[row] = Regex.Replace(allLines[row], @"[^\u0020-\u007E]", string.Empty);
                    }

                    // A line that was empty, or that held only removed characters, ends validation
                    // with this message. It returns before the error file step, so column errors
                    // already collected for earlier rows are not written.
                    if (allLines[row].Length == 0)
                    {
                        hasValidStruct = false;
                        MessageBox.Show("Blank row not accepted check line No. " + (row + 1));
                        return;
                    }

                    // 27 values means 26 caret separators on each row. For example, a row with 25
                    // carets splits into 26 values and is recorded as an error for that row
                    // number.
                    int noOfParameters = 27;

                    if (noOfParameters != columnValue.Length)
                    {
                        errorlist.Add(CreateError(row + 1,"NA","Invalid no. of parameters present in Row No."+ (row+1) + ". Excepted parameters(excluding ^) are 27."
                            + "No. of parameters present:" + columnValue.Length));
                        hasValidStruct = false;
                    }

                }
                WriteLog("After Validating");
                // The error file is produced only when errors were collected. The row numbers in
                // it are 1-based, since they are row plus 1.
                if (errorlist.Count() > 0)
                {
                    HasError = true;
                    hasValidStruct = false;
                    _errorMsg = "Creating Error List...";
                    GenerateErrorFile(errorlist, filePath);
                    allLines = null;
                }
            }
        }

        /// <summary>
        /// Checks the trimmed length against a limit chosen by caption: Name 75, Pincode 6, Address
        /// 25, Designation 20 and Phone 15. Caption matching is exact and case-sensitive, so any
        /// other caption returns true without a check. A null value with one of these captions
        /// throws on Trim.
        /// </summary>
        private bool ValidateLength(string valueToCheck, string caption)
        {
            bool hasValidLength = true;
            if (caption == "Name")
            {
                if (valueToCheck.Trim().Length > 75)
                    hasValidLength = false;
            }
            if (caption == "Pincode")
            {
                if (valueToCheck.Trim().Length > 6)
                    hasValidLength = false;
            }
            if (caption == "Address")
            {
                if (valueToCheck.Trim().Length > 25)
                    hasValidLength = false;
            }
            if (caption == "Designation")
            {
                if (valueToCheck.Trim().Length > 20)
                    hasValidLength = false;
            }
            if (caption == "Phone")
            {
                if (valueToCheck.Trim().Length > 15)
                    hasValidLength = false;
            }
            return hasValidLength;
        }


        /// <summary>
        /// Returns an empty string when the PAN is accepted, and otherwise a message that starts
        /// with the heading. The length and blank-space checks return at once. The format check and
        /// the fourth-character check can both add text to the same message. For example,
        /// "ABCPE1234F" passes, because its fourth character is P and it has five letters, four
        /// digits and then a letter.
        /// </summary>
        private string ValidatePAN(string pan)
        {
            string message = string.Empty;
            string fourthChar = string.Empty;

            string messageHeading = "PAN entered is not correct.\n";

            // The length is measured after trimming, but the next check rejects any space
            // character. This means a value padded with spaces fails one of the two checks.
            if (pan.Trim().Length != 10)
                return messageHeading + "PAN should be of 10 characters.";
            else if (pan.Contains(' '))
                return messageHeading + "PAN should not contain blank space(s).";
           
            // The pattern is not anchored, so IsMatch succeeds when five letters, four digits and
            // one letter appear together anywhere in the value.
            Regex check = new Regex("[A-Za-z]{5}\\d{4}[A-Za-z]{1}");
            if (!check.IsMatch(pan))
            {
                message = "Check for First 5 characters to be alphabets, characters in position from 6 to 9 should be numbers and 10th character should be alphabet";
            }

            // Index 3 is the fourth character. It is compared in upper case, so a lower-case
            // letter from the allowed set also passes.
            fourthChar = pan.Substring(3, 1);
            if (fourthChar.ToUpper() != "P"
                && fourthChar.ToUpper() != "H"
                && fourthChar.ToUpper() != "C"
                && fourthChar.ToUpper() != "J"
                && fourthChar.ToUpper() != "F"
                && fourthChar.ToUpper() != "A"
                && fourthChar.ToUpper() != "T"
                && fourthChar.ToUpper() != "B"
                && fourthChar.ToUpper() != "L"
                && fourthChar.ToUpper() != "G")
            {
                message += @"Fourth character of PAN should be either one of these
                                P - Personal/Individual, 
                                H - HUF, 
                                C - Company, 
                                J - Artificial Judicial Person, 
                                F - Firms, 
                                A - Association of People, 
                                T - Trusts, 
                                B - Body of Individual, 
                                L - Local Authority, 
                                G - Government";
            }

            // The heading is added only when some check failed. This keeps the empty-string result
            // for a valid PAN.
            if (!string.IsNullOrEmpty(message))
                message = messageHeading + message;
            return message;
        }

        /// <summary>
        /// The PAN as DEDUCTEE stores it: PANNOTAVBL, PANAPPLIED and a PAN that passes ValidatePAN
        /// stay as they are; any other becomes PANINVALID.
        /// </summary>
        private string StoredPan(string pan)
        {
            return pan == "PANNOTAVBL" || pan == "PANAPPLIED" || string.IsNullOrEmpty(ValidatePAN(pan)) ? pan : "PANINVALID";
        }

        /// <summary>
        /// Applies the same PAN rules as ValidatePAN, but only when nonded is exactly "Y". Any
        /// other value, including "y" or null, returns an empty string, so the PAN counts as
        /// accepted without being checked.
        /// </summary>
        private string ValidatePAN1(string pan, string nonded)
        {
            string message = string.Empty;
            string fourthChar = string.Empty;

            if (nonded == "Y")
            {
                string messageHeading = "PAN entered is not correct.\n";

                if (pan.Trim().Length != 10)
                    return messageHeading + "PAN should be of 10 characters.";
                if (pan.Contains(' '))
                    return messageHeading + "PAN should not contain blank space(s).";

                Regex check = new Regex("[A-Za-z]{5}\\d{4}[A-Za-z]{1}");
                if (!check.IsMatch(pan))
                {
                    message = "Check for First 5 characters to be alphabets, characters in position from 6 to 9 should be numbers and 10th character should be alphabet";
                }

                fourthChar = pan.Substring(3, 1);
                if (fourthChar.ToUpper() != "P"
                    && fourthChar.ToUpper() != "H"
                    && fourthChar.ToUpper() != "C"
                    && fourthChar.ToUpper() != "J"
                    && fourthChar.ToUpper() != "F"
                    && fourthChar.ToUpper() != "A"
                    && fourthChar.ToUpper() != "T"
                    && fourthChar.ToUpper() != "B"
                    && fourthChar.ToUpper() != "L"
                    && fourthChar.ToUpper() != "G")
                {
                    message += @"Fourth character of PAN should be either one of these
                                P - Personal/Individual, 
                                H - HUF, 
                                C - Company, 
                                J - Artificial Judicial Person, 
                                F - Firms, 
                                A - Association of People, 
                                T - Trusts, 
                                B - Body of Individual, 
                                L - Local Authority, 
                                G - Government";
                }

                if (!string.IsNullOrEmpty(message))
                    message = messageHeading + message;

            }
            return message;
        }


        /// <summary>
        /// Rejects a value only when it contains the caret, which is the column separator of the
        /// import rows. Every other character, letter or not, passes.
        /// </summary>
        private bool ValidateAlphaNumeric(string valueToCheck)
        {
            //Skip records having ^ in name/address
            if (valueToCheck.Contains('^'))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Accepts codes 1 to 36 inclusive and the single extra code 99. Zero, negative values and
        /// 37 to 98 are rejected.
        /// </summary>
        private bool ValidateStateCode(int code)
        {
            bool isValid = false;
            if ((code >= 1 && code <= 36) || (code == 99))
                isValid = true;
            return isValid;
        }

        /// <summary>
        /// Accepts codes 1 to 65 inclusive and 99, and rejects anything else.
        /// </summary>
        private bool ValidateRemittance(int code)
        {
            bool isValid = false;
            if ((code >= 1 && code <= 65) || (code == 99))
                isValid = true;
            return isValid;
        }


        /// <summary>
        /// Returns an empty string for an accepted number, and otherwise a message with the
        /// heading. It checks length and spaces the same way ValidatePAN does.
        /// </summary>
        private string ValidateCertificateNo(string certNo)
        {
            string message = string.Empty;

            string messageHeading = "Non Deduction Certificate No. entered is not correct.\n";

            if (certNo.Trim().Length != 10)
                return messageHeading + "Non Deduction Certificate No. should be of 10 characters.";
            else if (certNo.Contains(' '))
                return messageHeading + "Non Deduction Certificate No. should not contain blank space(s).";

            // Expects four digits, two letters, three digits and one letter, as in "1234AB567C".
            // Like the PAN pattern it is unanchored, so the sequence may appear anywhere in the
            // value.
            Regex check = new Regex("\\d{4}[A-Za-z]{2}\\d{3}[A-Za-z]{1}");
            if (!check.IsMatch(certNo))
            {
                message = "Check for First 4 characters to be numbers, characters in position from 5 and 6 should be alphabets, characters in position from 7 and 9 should be numbers and 10th character should be alphabet";
            }

            if (!string.IsNullOrEmpty(message))
                message = messageHeading + message;

            return message;
        }

        /// <summary>
        /// Reports only whether the text parses in exactly the given format under the invariant
        /// culture. With DateTimeStyles.None, leading or trailing whitespace makes the parse fail.
        /// The parsed date is thrown away.
        /// </summary>
        private bool TryParseExactFormat(string date, string format)
        {
            DateTime dt;
            return DateTime.TryParseExact(date, format, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt);
        }

        /// <summary>
        /// Accepts a date only if it falls inside the selected month of the financial year that
        /// starts in April of selectedFinYear. For example, year "2016" with month 5 allows 1 May
        /// 2016 to 31 May 2016. Each end bound is midnight, so a date on the last day carrying a
        /// time of day later than midnight is outside the range. A month number outside 1 to 12
        /// matches no case and returns true.
        /// </summary>
        private bool ValidatePaidDate(DateTime date)
        {
            bool result = true;
            // Convert.ToInt32 throws FormatException when the stored year or month text is not
            // numeric. Both fields are filled from the combo boxes in btnLoad_Click.
            int startYear = Convert.ToInt32(selectedFinYear);
            switch (Convert.ToInt32(selectedMonth))
            {
                case 4:
                    DateTime aprilStart = new DateTime(startYear, 4, 1);
                    DateTime aprilEnd = new DateTime(startYear, 4, 30);
                    result = date >= aprilStart && date <= aprilEnd;
                    break;
                case 5:
                    DateTime mayStart = new DateTime(startYear, 5, 1);
                    DateTime mayEnd = new DateTime(startYear, 5, 31);
                    result = date >= mayStart && date <= mayEnd;
                    break;
                case 6:
                    DateTime juneStart = new DateTime(startYear, 6, 1);
                    DateTime juneEnd = new DateTime(startYear, 6, 30);
                    result = date >= juneStart && date <= juneEnd;
                    break;
                case 7:
                    DateTime julyStart = new DateTime(startYear, 7, 1);
                    DateTime julyEnd = new DateTime(startYear, 7, 31);
                    result = date >= julyStart && date <= julyEnd;
                    break;

                case 8:
                    DateTime augustStart = new DateTime(startYear, 8, 1);
                    DateTime augustEnd = new DateTime(startYear, 8, 31);
                    result = date >= augustStart && date <= augustEnd;
                    break;
                case 9:
                    DateTime septemberStart = new DateTime(startYear, 9, 1);
                    DateTime septemberEnd = new DateTime(startYear, 9, 30);
                    result = date >= septemberStart && date <= septemberEnd;
                    break;
                case 10:
                    DateTime octoberStart = new DateTime(startYear, 10, 1);
                    DateTime octoberEnd = new DateTime(startYear, 10, 31);
                    result = date >= octoberStart && date <= octoberEnd;
                    break;
                case 11:
                    DateTime novemberStart = new DateTime(startYear, 11, 1);
                    DateTime novemberEnd = new DateTime(startYear, 11, 30);
                    result = date >= novemberStart && date <= novemberEnd;
                    break;
                case 12:
                    DateTime decemberStart = new DateTime(startYear, 12, 1);
                    DateTime decemberEnd = new DateTime(startYear, 12, 31);
                    result = date >= decemberStart && date <= decemberEnd;
                    break;
                // January to March belong to the second calendar year of the financial year. For
                // example, year 2016 with month 1 checks January 2017.
                case 1:
                    DateTime januaryStart = new DateTime(startYear + 1, 1, 1);
                    DateTime januaryEnd = new DateTime(startYear + 1, 1, 31);
                    result = date >= januaryStart && date <= januaryEnd;
                    break;
                case 2:
                    DateTime februaryStart = new DateTime(startYear + 1, 2, 1);
                    // February's last day follows the calendar year it falls in. Year 2015 checks
                    // up to 29 February 2016, and year 2016 checks up to 28 February 2017.
                    DateTime februaryEnd = new DateTime(startYear + 1, 2, DateTime.IsLeapYear(startYear + 1) ? 29 : 28);
                    result = date >= februaryStart && date <= februaryEnd;
                    break;
                case 3:
                    DateTime marchStart = new DateTime(startYear + 1, 3, 1);
                    DateTime marchEnd = new DateTime(startYear + 1, 3, 31);
                    result = date >= marchStart && date <= marchEnd;
                    break;
            }

            return result;
        }


        /// <summary>
        /// Accepts a date that falls inside the quarter held in _quarter, with both bounds
        /// inclusive. Quarter 1 is April to June of the starting year and quarter 4 is January to
        /// March of the next year. For example, year 2017 with _quarter 3 allows 1 October 2017 to
        /// 31 December 2017.
        /// </summary>
        private bool HasValidCreditedDate(DateTime value)
        {
            DateTime minStartDate,maxEndDate;
            int startYear = Convert.ToInt32(selectedFinYear);
            switch (_quarter)
            {
                case 1:
                    minStartDate = new DateTime(startYear, 4, 1);
                    maxEndDate = new DateTime(startYear, 6, 30);
                    break;
                case 2:
                    minStartDate = new DateTime(startYear, 7, 1);
                    maxEndDate = new DateTime(startYear, 9, 30);
                    break;
                case 3:
                    minStartDate = new DateTime(startYear, 10, 1);
                    maxEndDate = new DateTime(startYear, 12, 31);
                    break;
                case 4:
                    minStartDate = new DateTime(startYear + 1, 1, 1);
                    maxEndDate = new DateTime(startYear + 1, 3, 31);
                    break;
                // Any _quarter value other than 1 to 4 is checked against the quarter 1 range, not
                // rejected.
                default:
                    minStartDate = new DateTime(startYear, 4, 1);
                    maxEndDate = new DateTime(startYear, 6, 30);
                    break;

            }

            if (value >= minStartDate && value <= maxEndDate
                )
                return true;
            else
                return false;

        }

        /// <summary>
        /// Turns the error objects into a table named "Errors" and hands it to WriteErrorFiles. It
        /// returns false in every case, whatever the write does.
        /// </summary>
        private bool GenerateErrorFile(List<ErrorList> errorList, string filepath)
        {
            // The element type is read from the list's generic argument, so ListConvertor receives
            // ErrorList. Only the first table of its result is used, and it is copied so it can
            // join a new DataSet.
            DataSet errorListDataSet = ListConvertor.ConvertToDataSet(errorList.GetType().GetGenericArguments()[0], errorList);

            DataSet errorDataSet = new DataSet();
            DataTable errorTable = errorListDataSet.Tables[0].Copy();
            errorTable.TableName = "Errors";
            errorDataSet.Tables.Add(errorTable);

            WriteErrorFiles(errorDataSet, filepath);
            return false;
        }

        /// <summary>
        /// Writes Errors.xml into the folder that holds the imported file. If the stylesheet
        /// exists, it also turns that XML into Errors.html in the same folder. An existing
        /// Errors.xml or Errors.html there is overwritten.
        /// </summary>
        private void WriteErrorFiles(DataSet errorset, string filepath)
        {

            string importFolder = Directory.GetParent(filepath).FullName;


            // Setting this name makes "DocumentElement" the root element of the XML written below.
            errorset.DataSetName = "DocumentElement";
            errorset.WriteXml(importFolder + "\\Errors.xml");


            // The stylesheet is looked for two directory levels above the application's startup
            // folder, under Customization. If it is missing, only the XML is produced.
            string rootPath = Directory.GetParent(Directory.GetParent(Application.StartupPath).FullName).FullName;
            string xslpath = rootPath + "\\Customization\\F011_1_ErrorList.xsl";


            if (File.Exists(xslpath))
            {
                if (File.Exists(importFolder + "\\Errors.xml"))
                {

                    // XmlWriter.Create creates the HTML file at this point, so the File.Exists
                    // check inside sees the file it just made. The using block flushes and closes
                    // the writer after the transform.
                    using (XmlWriter htmlresult = XmlWriter.Create(importFolder + "\\Errors.html"))
                    {

                        if (File.Exists(importFolder + "\\Errors.html"))
                        {

                            XslCompiledTransform xslct = new XslCompiledTransform();
                            XsltSettings xsltSetting = new XsltSettings();
                            // Script blocks inside the stylesheet are allowed to run during the
                            // transform.
                            xsltSetting.EnableScript = true;
                            xslct.Load(xslpath, xsltSetting, null);

                            XPathDocument errorXml = new XPathDocument(importFolder + "\\Errors.xml");
                            xslct.Transform(errorXml, htmlresult);

                        }

                    }
                }
            }

            // Progress is reported as 1 whether or not the HTML was produced.
            worker.ReportProgress(1);
                        
        }

        /// <summary>
        /// Builds an error tied to a branch. It always sets ErrorID to 100 and leaves
        /// ErrorListRowNo unset.
        /// </summary>
        private ErrorList CreateError(int rowNo, string columnNo, string description, string branchCode)
        {
            ErrorList error = new ErrorList();
            error.RowNo = rowNo;
            error.ColumnNo = columnNo;
            error.Description = description;
            error.ErrorID = 100;
            error.BranchCode = branchCode;

            return error;
        }

        /// <summary>
        /// Builds an error without a branch or ErrorID. It takes the current ErrorRowNo field as
        /// its ErrorListRowNo, so the value depends on that field at the moment of the call.
        /// </summary>
        private ErrorList CreateError(int rowNo, string columnNo, string description)
        {
            ErrorList error = new ErrorList();
            error.RowNo = rowNo;
            error.ColumnNo = columnNo;
            error.Description = description;
            error.ErrorListRowNo = ErrorRowNo;
            return error;
        }

        /// <summary>
        /// Builds an error with a branch code and description but no column number.
        /// </summary>
        private ErrorList CreateErrors(int rowNo, string branchCode, string description)
        {
            ErrorList error = new ErrorList();
            error.RowNo = rowNo;
            error.BranchCode = branchCode;
            error.Description = description;
            return error;
        }

        /// <summary>
        /// Extracts the zip only if CheckExtension accepts it, which needs exactly one entry whose
        /// name has no dot. It returns "sucess" after extracting, the exception text after a
        /// failure, and an empty string when the check fails. Existing files in the output folder
        /// are overwritten without a prompt.
        /// </summary>
        public static string UnZipFiles(string zipPathAndFile,
                string outputFolder, string password,
                bool deleteZipFile, out string fileName)
        {
            string result = string.Empty;
            // CheckExtension opens the archive once and fills fileName. The archive is then opened
            // a second time here for extraction.
            if (CheckExtension(zipPathAndFile, "", out fileName))
            {
                try
                {
                    using (Ionic.Zip.ZipFile zip = Ionic.Zip.ZipFile.Read(zipPathAndFile))
                    {
                        // The entry count is checked again here. If it is not 1, nothing is
                        // extracted and the empty result stands.
                        if (zip.Entries.Count == 1)
                        {
                            zip.ExtractAll(outputFolder, Ionic.Zip.ExtractExistingFileAction.OverwriteSilently);
                            result = "sucess";
                        }
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message, "Bulk Import", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    result = e.ToString();
                }
                finally
                {
                    // The zip file is deleted after any extraction attempt, whether it succeeded
                    // or not. A zip that failed CheckExtension is never opened here, so it stays
                    // on disk.
                    File.Delete(zipPathAndFile);
                }
            }


            return result;
        }

        /// <summary>
        /// Returns true only when the archive holds exactly one entry and that entry's name has no
        /// dot. The out fileName gets the name up to its first dot. Any failure to open the archive
        /// shows a message box and returns false.
        /// </summary>
        public static bool CheckExtension(string zipPathAndFile, string ext, out string fileName)
        {
            fileName = string.Empty;
            bool success = false;
            try
            {
                using (Ionic.Zip.ZipFile zip = Ionic.Zip.ZipFile.Read(zipPathAndFile))
                {

                    if (zip.Entries.Count == 1)
                    {
                        string zippedFileName = zip.Entries.ElementAt(0).FileName;

                        // For example, an entry named "data.txt" splits into "data" and "txt".
                        // That sets fileName to "data" but returns false, while an entry named
                        // "batch" returns true.
                        string[] nameParts = zippedFileName.Split(new Char[] { '.' });

                        fileName = nameParts[0];

                        // Also stores the part before the first '/' in the static _fileName. For
                        // an entry inside a folder, such as "dir/file", this keeps only the folder
                        // name.
                        _fileName = fileName.Split(new Char[] { '/' })[0];

                        if (nameParts.Length > 1)
                        {
                            success = false;
                        }

                        else
                        {
                            success = true;
                        }
                    }
                    else
                        success = false;
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "Bulk Import", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);

            }

            return success;
        }

        /// <summary>
        /// Works like HasValidCreditedDate, but takes the quarter from selectedMonth through
        /// GetQuarter instead of from _quarter. Any result that is not 1, 2 or 3 uses the January
        /// to March range of the next year.
        /// </summary>
        private bool ValidateDeductedDate(DateTime value)
        {
            DateTime minStartDate,maxEndDate;
            int startYear = Convert.ToInt32(selectedFinYear);

            if (GetQuarter(selectedMonth) == 1)
            {
                minStartDate = new DateTime(startYear, 4, 1);
                maxEndDate = new DateTime(startYear, 6, 30);
            }
            else if(GetQuarter(selectedMonth) == 2)
            {
                minStartDate = new DateTime(startYear, 7, 1);
                maxEndDate = new DateTime(startYear, 9, 30);
            }
            else if(GetQuarter(selectedMonth) == 3)
            {
                minStartDate = new DateTime(startYear, 10, 1);
                maxEndDate = new DateTime(startYear, 12, 31);
            }
            else
            {
                minStartDate = new DateTime(startYear + 1, 1, 1);
                maxEndDate = new DateTime(startYear + 1, 3, 31);
            }

            if (value >= minStartDate && value <= maxEndDate)

                return true;
            else
                return false;

        }

        /// <summary>
        /// Builds a table named after T with one column per public instance property and one row
        /// per item. Values are filled in the order of the property array, so each column lines up
        /// with its value.
        /// </summary>
        private static DataTable ToNullDataTable<T>(IEnumerable<T> items)
        {
            DataTable dataTable = new DataTable(typeof(T).Name);
            PropertyInfo[] Props = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (PropertyInfo prop in Props)
            {
                Type propType = prop.PropertyType;
                // DataTable columns cannot have a Nullable type, so int? becomes an int column,
                // and so on for other nullable types.
                if (propType.IsGenericType && propType.GetGenericTypeDefinition().Equals(typeof(Nullable<>)))
                    propType = new NullableConverter(propType).UnderlyingType;

                dataTable.Columns.Add(prop.Name, propType);
            }

            foreach (T item in items)
            {
                var values = new object[Props.Length];
                for (int i = 0; i < Props.Length; i++)
                    values[i] = Props[i].GetValue(item, null);

                dataTable.Rows.Add(values);
            }

            return dataTable;
        }

        /// <summary>
        /// Applies the surcharge to the base rate, then the cess to that result, which is base
        /// times (1 + surcharge/100) times (1 + cess/100). For example, rates 10, 10 and 3 give 10
        /// × 1.1 = 11, then 11 × 1.03 = 11.33.
        /// </summary>
        private decimal TaxRate(decimal incomeTaxrate, decimal surchargeRate, decimal cessRate)
        {
            return incomeTaxrate * (surchargeRate / 100) + incomeTaxrate +
                ((incomeTaxrate * (surchargeRate / 100) + incomeTaxrate) * (cessRate / 100));
        }

        /// <summary>
        /// Hands out running serial numbers kept in dedsNoBranchCode, dedformid and dedserialNo.
        /// The counter starts again from sNo when the branch changes, or when the form id changes
        /// within one branch. For example, the calls (5,"B1",true,1), then ("B1",form 1), then
        /// (10,"B1",form 2), then (0,"B2") return 6, 7, 11 and 1.
        /// </summary>
        private int GetDedSNo(int sNo, string code, bool increment, int formid)
        {
            // With increment false, the current number is returned and nothing is changed.
            if (!increment) { return dedserialNo; }

            else
            {
                // The branch code "0" marks that nothing has been recorded yet. The first call
                // takes sNo as its start and returns sNo + 1.
                if (dedsNoBranchCode == "0")
                {
                    dedsNoBranchCode = code;
                    dedformid = formid;
                    dedserialNo = sNo;
                    return ++dedserialNo;
                }
                else
                {
                    // A new branch starts the counter again from sNo. The increased value is
                    // returned by the final return below, so this also yields sNo + 1.
                    if (code != dedsNoBranchCode)
                    {
                        dedsNoBranchCode = code;
                        dedformid = formid;
                        dedserialNo = sNo;
                        ++dedserialNo;
                    }
                    else
                    {
                        // Within one branch, a stored form id of zero only records the new form
                        // id. A different nonzero form id starts again from sNo before the
                        // increment.
                        if (dedformid != 0)
                        {
                            if (dedformid == formid) { }
                            else
                            {
                                dedformid = formid;
                                dedserialNo = sNo;
                            }
                        }
                        else { dedformid = formid; }


                        return ++dedserialNo;

                    }
                    return dedserialNo;
                }
            }
        }


        /// <summary>
        /// These three helpers return the value they are given, or null when it has no value.
        /// </summary>
        private int? GetNullableInt(int? value)
        {
            return value.HasValue ? Convert.ToInt32(value) : (int?)null;
        }

        private double? GetNullableDouble(double? value)
        {
            return value.HasValue ? Convert.ToDouble(value) : (double?)null;
        }

        private DateTime? GetNullableDate(DateTime? date)
        {
            return date.HasValue ? Convert.ToDateTime(date) : (DateTime?)null;
        }

        /// <summary>
        /// Returns the state id of the first row that bulkImp returns for this branch and the
        /// current _quarter whose status is not "0". A null status also passes the filter.
        /// </summary>
        private int GetDeductorStateID(string branchCode)
        {

            DataTable SigningStateTable = bulkImp.GetDeductorStateIDTable(branchCode, (short)_quarter);
            var query = from state in SigningStateTable.AsEnumerable()
                        where
                            state.Field<string>("status") != "0"
                        select new
                        {
                            state = state.Field<byte>("stateid")
                        };

            // First throws InvalidOperationException when no row passes the filter. Field<byte>
            // requires the stateid column to hold byte values.
            return Convert.ToInt32(query.First().state);

        }
        /// <summary>
        /// Turns a numeric state code into a state name through stateCodeDict, then returns the
        /// StateID of the first entry in stateList with that name.
        /// </summary>
        private int GetStateID(string stateCode)
        {
            string stateName;

            // If the code is not in the dictionary, stateName is left null. Then only an entry
            // with a null StateName can match, and otherwise First throws.
            stateCodeDict.TryGetValue(Convert.ToInt32(stateCode), out stateName);


            return stateList.Where(item => item.StateName == stateName).Select(item => new
            {
                StateID = item.StateID
            }).First().StateID;
        }

        /// <summary>
        /// Produces references of the form "NOPAN" followed by a number of at least five digits,
        /// counted in spanReference for each branch. sPanBranchCode set to 0 means no branch has
        /// been seen yet. Within the same branch the counter just goes up. When the branch changes,
        /// the counter continues from a given "NOPAN" reference, or starts at 1 if the reference is
        /// empty.
        /// </summary>
        public string GetPanRefernce(string panReference, int branchCode)
        {
            if (sPanBranchCode != 0)
            {
                if (sPanBranchCode == branchCode) { ++spanReference; }
                else
                {
                    // When a branch change comes with an empty reference, the counter starts again
                    // at 1. A reference that does not start with "NOPAN" just increments the old
                    // counter.
                    sPanBranchCode = branchCode;
                    if (panReference != string.Empty)
                    {
                        if (panReference.IndexOf("NOPAN") == 0)
                        {
                            // Reads the five characters after "NOPAN" as the last number used. For
                            // example, "NOPAN00041" gives 42. Substring throws when the reference
                            // is shorter than ten characters.
                            spanReference = Common.ConvertToInt(panReference.Substring(5,5))+1;
                        }
                        else { ++spanReference; }
                    }
                    else { spanReference = 1; }
                }
            }
            else
            {
                sPanBranchCode = branchCode;
                if (panReference != string.Empty)
                {
                    if (panReference.IndexOf("NOPAN") == 0)
                    {
                        spanReference = Common.ConvertToInt(panReference.Substring(5,5))+1;
                    }
                    else { ++spanReference; }
                }
                else { ++spanReference; }

            }

            // Left-pads with zeros to five digits, so 42 becomes "NOPAN00042". A counter of 100000
            // or more keeps all its digits without being cut.
            string strSpanReference = Common.ConvertToString(spanReference);
            while (strSpanReference.Length < 5)
            {
                strSpanReference = "0" + strSpanReference;
            }
            return "NOPAN" + strSpanReference;

        }

        /// <summary>
        /// Returns the next serial number for a code, kept in bsrcode and serialno. A new code
        /// starts again from no. For example, ("X",3), then ("X",3), then ("Y",0) return 4, 5 and
        /// 1.
        /// </summary>
        private int GetSerialNo(string code, int no)
        {
            if (bsrcode == "" && serialno == 0)
            {
                bsrcode = code;
                serialno = no;
            }

            if (code != bsrcode) { bsrcode = code; serialno = no; }
            return ++serialno;
        }

        /// <summary>
        /// Returns one more than the previous value of the shared rowNo counter. Each call advances
        /// it, so calling it twice for one row skips a number.
        /// </summary>
        private int GetRowNo()
        {
            return ++rowNo;
        }

        /// <summary>
        /// Returns false when row equals one of the comma-separated entries in skipRows, and true
        /// otherwise. Entries are not trimmed, so with skipRows "2, 5" the row "5" does not match "
        /// 5" and returns true.
        /// </summary>
        private bool SkipRecords(string row, string skipRows)
        {
            bool hasSkipRow = true;
            string[] rowToSkip = skipRows.Split(',');
            foreach (string eachRow in rowToSkip)
            {
                if (eachRow == row)
                {
                    hasSkipRow = false;
                }
            }

            return hasSkipRow;
        }

        /// <summary>
        /// The key of each entry is the starting year of a financial year and becomes the combo's
        /// value. btnLoad_Click stores it in selectedFinYear, which the date checks use as the
        /// April start year.
        /// </summary>
        private void LoadFinYear()
        {
            var financialYear = new Dictionary<int, string>();
            financialYear.Add(2014, "2014-15");
            financialYear.Add(2015, "2015-16");
            financialYear.Add(2016, "2016-17");
            financialYear.Add(2017, "2017-18");
            cmbFinYear.DataSource = financialYear.ToList();
            cmbFinYear.DisplayMember = "Value";
            cmbFinYear.ValueMember = "key";
            // Index 3 is the fourth entry, so 2017 ("2017-18") is selected by default.
            cmbFinYear.SelectedIndex = 3;
        }

        /// <summary>
        /// Binds the Month enum to the month combo, with the enum's integer as its value.
        /// btnLoad_Click reads that value as both month and selectedMonth, and Validation rejects
        /// the value 0.
        /// </summary>
        private void LoadMonth()
        {
            DataTable months = GetDataFromEnum(typeof(Month));
            cmbMonth.DataSource = months;
            cmbMonth.DisplayMember = "text";
            cmbMonth.ValueMember = "value";
            cmbMonth.SelectedIndex = 0;
        }

        /// <summary>
        /// Builds a table of value and name pairs for an enum. Enum.GetValues and Enum.GetNames
        /// both list members in order of their underlying values, so index i pairs each name with
        /// its own value.
        /// </summary>
        private DataTable GetDataFromEnum(Type type)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add(new DataColumn("value", typeof(Int32)));
            dt.Columns.Add(new DataColumn("text", typeof(string)));

            Array EnumValues = Enum.GetValues(type);
            Array EnumNames = Enum.GetNames(type);

            for (int i = 0; i <= EnumNames.GetUpperBound(0); i++)
            {
                DataRow dr = dt.NewRow();
                dr["value"] = EnumValues.GetValue(i);
                dr["text"] = EnumNames.GetValue(i);
                dt.Rows.Add(dr);
            }
            return dt;
        }

        /// <summary>
        /// Checks the input in a fixed order and stops at the first failure with a message box:
        /// month, file path, user name, password, then the credentials. A user who passes must be
        /// active and a super admin. Everyone else is refused.
        /// </summary>
        private bool Validation()
        {
            if (month == 0)
            {
                MessageBox.Show("Select Month.", "Bulk Import", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return false;
            }
            else if (txtPath.Text.Trim().Length == 0)
            {
                MessageBox.Show("Select a File to Import.", "Bulk Import", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return false;
            }
            else if (txtUserName.Text == string.Empty)
            {
                MessageBox.Show("Enter User Name", "Bulk Import", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return false;
            }
            if (txtPassword.Text == string.Empty)
            {
                MessageBox.Show("Enter Password", "Bulk Import", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return false;
            }
            else
            {
                // ValidateUser also stores the looked-up user in _authenticatedUser, and the
                // active and super admin checks below read that field.
                if (ValidateUser(txtUserName.Text, txtPassword.Text))
                {
                    if (_authenticatedUser.IsActive)
                    {
                        if (_authenticatedUser.IsSuperAdmin == false)
                        {
                            MessageBox.Show("User does not have specific rights to Import", "Bulk Import", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                            return false;
                        }
                    }
                    else
                    {
                        MessageBox.Show("User is not Active", "Bulk Import", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        return false;
                    }
                }
                else
                {
                    MessageBox.Show("Invalid Username/Password", "Bulk Import", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return false;
                }

                return true;
            }
        }

        public bool ValidateUser(string username, string password)
        {
            User authUser = bulkImp.GetUserDetail(-1, username);
            // _authenticatedUser is assigned before the null check, so a failed lookup leaves it
            // null.
            _authenticatedUser = authUser;
            if (authUser == null)
                return false;
            // The stored password is run through EncryptDecrypt.base64Decode and compared
            // case-sensitively with the typed text. A user with no stored password is always
            // rejected.
            return !string.IsNullOrEmpty(authUser.Password) && EncryptDecrypt.base64Decode(authUser.Password) == password;
        }

        /// <summary>
        /// Clears the results of any earlier run, then copies the form's selections into fields for
        /// the import. The date checks read selectedMonth and selectedFinYear from these fields.
        /// The import itself runs on backgroundWorker1.
        /// </summary>
        private void btnLoad_Click(object sender, EventArgs e)
        {
            DeleteUploadedFilesOnClose();

            DeleteFile();
            sourceFilePath = txtPath.Text.Trim();
            _errorMsg = "";
            lnkViewError.Visible = false;
            lnkSkipped.Visible = false;
            // Convert.ToInt32 reads the enum value bound by LoadMonth, and selectedMonth keeps the
            // same value as text for GetQuarter and ValidatePaidDate.
            month = Convert.ToInt32(cmbMonth.SelectedValue);
            selectedMonth = cmbMonth.SelectedValue.ToString();
            selectedFinYear = cmbFinYear.SelectedValue.ToString();
            FinancialYear = cmbFinYear.Text;
            // The file type is "0" when rdbTermDeposit is checked and "1" in every other case.
            selectedFileType = rdbTermDeposit.Checked ? "0" : "1"; 
            fileName = Path.GetFileName(sourceFilePath);

            // If the worker is already running, no second run starts, but the fields above have
            // still been overwritten with the current selections.
            if (!backgroundWorker1.IsBusy)
            {
                backgroundWorker1.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Only opens the dialog. The chosen path reaches txtPath through the FileOk handler below.
        /// </summary>
        private void btnUpload_Click(object sender, EventArgs e)
        {
            fileDialog.ShowDialog();
        }

        /// <summary>
        /// Puts the chosen file's full path into txtPath, which btnLoad_Click later trims and
        /// copies into sourceFilePath.
        /// </summary>
        private void fileDialog_FileOk(object sender, CancelEventArgs e)
        {
            txtPath.Text = fileDialog.FileName;
        }
    }
}
