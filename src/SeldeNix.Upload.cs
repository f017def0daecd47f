/*
 * Imports an uploaded text or zip file for the month the user selected. It first checks that the
 * quarter is not locked, then builds a working folder under UserFiles and copies the source file
 * there. A zip is unzipped in place and its extracted file is used instead. The file's structure
 * is validated before its data, and the outcome is shown through _status, worker.ReportProgress
 * and a message box, after which the working files are deleted. The link handlers later open the
 * error and skipped reports from the folder that the import stored in errorPath. Two private
 * structs hold branch and amount records.
 */
using System;
using System.Windows.Forms;
using System.IO;
using Jalsano.Framework;
using Jalsano.TDS.BusinessObjects;
using Ionic.Zip;
using System.Reflection;
using System.Diagnostics;


namespace SeldeNix
{
    public partial class SeldeNix : Form
    {
        #region Global Variables
        /// <summary>
        /// These fields are static, so their values persist from one import to the next within the
        /// process and are shared by every instance of the form.
        /// </summary>
        static int rowNo = 0;
        static string bsrcode = "";
        static int serialno = 0;
        static int spanReference = 0;
        static int sPanBranchCode = 0;
        static string dedsNoBranchCode = "0";
        static int dedserialNo = 0;
        static int dedformid = 0;
        static string[] allLines = null;
        static int _quarter = 0;
        static string _fileName = string.Empty;
        static int finYear = 0;
        /// <summary>
        /// This flag and HasError are read only after HasValidData returns, and together they
        /// decide which result message the user sees.
        /// </summary>
        private static bool HasCriticalError = false; //Used to Validate file structure.
        static bool HasError = false;
        static int _branchID = 0;
        #endregion


        #region Methods

        /// <summary>
        /// Returns nothing; the result reaches the user only as status text and message boxes. When
        /// the Term Deposit option is checked and a source path is given, the filePath argument is
        /// replaced by the working copy's path. The early returns for a locked quarter, a bad zip
        /// or a wrong extension leave the method before the cleanup at its end.
        /// </summary>
        protected void ImportTextFile(string filePath, int quarter)
        {
            WriteLog("Importing has been initiated");
            _status = "Importing has been initiated";
            // Every status change reports the same value of 1, so the percentage never advances;
            // the _status text set just before each call is what changes.
            worker.ReportProgress(1);

            // The quarter comes from selectedMonth, not from the quarter argument, and it is used
            // for the lock check below.
            _quarter = GetQuarter(selectedMonth); //getting the number of quarter corresponding to month selected by user.

            // Checking whether the quarter is locked or not.
            if (IsQuarterLocked((Quarter)_quarter))
            {
                _status = "Quarter is Locked, Cannot Import";
                worker.ReportProgress(1);
                MessageBox.Show("Quarter is locked.\n cannot Import", "Bulk Import", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Returning here happens before any folder is created or any file is copied.
                return;
            }

            bool isValidStructure;
            string commonPath = string.Empty;
            branchFolder = string.Empty;
            // Create and Copy to branch folder
            // Goes two levels above the startup folder. For example, a startup path of
            // C:\App\bin\Release gives C:\App as the common root.
            commonPath = Directory.GetParent(Directory.GetParent(Application.StartupPath).FullName).FullName;
           

            // Builds the chain UserFiles\<FinancialYear>\1\FENNORIXImport one level at a time,
            // creating each folder before the next is appended.
            branchFolder = commonPath + @"\UserFiles"; //Saving the local file in the UserFiles folder.
            CreateFolder(branchFolder);

            branchFolder = branchFolder + @"\" + FinancialYear; //Saving the local file in the financial folder, inside the userfiles folder.
            CreateFolder(branchFolder);

            branchFolder = branchFolder + @"\" + 1; //Saving the local file in the Branch folder, inside the userfiles folder.
            CreateFolder(branchFolder);

            branchFolder = branchFolder + @"\CBIImport"; //Saving the local file in the FENNORIXImport folder, inside the userfiles folder.
            CreateFolder(branchFolder);

            // errorPath keeps the working folder so the View Error(s) and skipped links can open
            // their reports from it after the import ends.
            errorPath = branchFolder;
            // When sourceFilePath is empty, nothing is copied, and filePath keeps the value the
            // caller passed in.
            if (sourceFilePath.Length > 0)
            {
                if (rdbTermDeposit.Checked)
                {
                    // The extension is upper-cased before comparing, so .txt, .Txt and .TXT are
                    // all accepted.
                    if (Path.GetExtension(sourceFilePath).ToUpper() == ".TXT")
                    {
                        filePath = branchFolder + @"\" + fileName;

                        if (File.Exists(filePath))
                        {
                            // Any copy left over from an earlier run is removed before the new
                            // file is copied in.
                            File.Delete(filePath);
                        }
                        File.Copy(sourceFilePath, filePath, true);
                    }
                    else if (Path.GetExtension(sourceFilePath).ToUpper() == ".ZIP")
                    {
                        WriteLog("Validating Copying and Unzipping");

                        filePath = branchFolder + @"\" + fileName;

                        if (File.Exists(filePath))
                        {
                            File.Delete(filePath);
                        }
                        File.Copy(sourceFilePath, filePath, true); //copying the imported file in UserFiles folder

                        //Validating the zip file.
                        string unzippedFileName = string.Empty;
                        // Extracts into the same working folder. An empty return is treated as an
                        // invalid archive, and unzippedFileName supplies the extracted file's name,
                        // which becomes the path validated from here on.
                        string unZipValid = UnZipFiles(branchFolder + @"\" + fileName, branchFolder + @"\", "", false, out unzippedFileName);
                        if (unZipValid == string.Empty)
                        {
                            MessageBox.Show("Invalid Zip File");
                            // This return skips the final cleanup, so the copied zip stays in the
                            // working folder.
                            return;
                        }
                        filePath = branchFolder + @"\" + unzippedFileName;
                        WriteLog("After Validating Copying and Unzipping");

                    }
                    else
                    {
                        // Any extension other than .txt or .zip is rejected before anything is
                        // copied.
                        MessageBox.Show("Select only Zip File");
                        return;
                    }
                }
            }

            if (rdbTermDeposit.Checked)
            {
                WriteLog("Structure validation started");
                _status = "Structure validation started";
                worker.ReportProgress(1);
                // Structure is checked before data. HasValidData is only reached when
                // isValidStructure comes back true.
                ValideFileStructure(filePath, out isValidStructure); // Validating the file structure of the uploaded file
                WriteLog("Structure validation completed successfully");
                _status = "Structure validation completed successfully";
                worker.ReportProgress(1);
                if (isValidStructure) //If the file structure is completely valid.
                {
                    // HasValidData runs first, so the two flags tested after it reflect their
                    // state once data validation has finished.
                    if (HasValidData(filePath) && !HasError && !HasCriticalError) //if the data in the file is valid completely.
                    {
                        _status = "Data Imported Successfully";
                        worker.ReportProgress(1);
                        MessageBox.Show("Data Imported Successfully", "Bulk Import", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else if (HasError || HasCriticalError)
                    {
                        _status = "Some Error(s) occured while validating file\nClick on View Error(s) to see error(s) in File.";
                        worker.ReportProgress(1);
                        MessageBox.Show("Some Error(s) occured while validating file\nClick on View Error(s) to see error(s) in File.", "Bulk Import", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else if (HasError && HasCriticalError)
                    {
                        _status = "Failed During Importing";
                        worker.ReportProgress(1);
                        MessageBox.Show("Failed During Importing", "Bulk Import", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
                else
                {
                    _status = "Some Error(s) occured while validating file\nClick on View Error(s) to see error(s) in File.";
                    worker.ReportProgress(1);
                    MessageBox.Show("Failed During Importing", "Bulk Import", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

            }
            // Cleanup happens only on paths that reach this point. It removes the working copy,
            // which is the extracted file when the source was a zip.
            Common.DeleteUploadedFiles(new string[] { filePath });
            DeleteFile();
        }
        #endregion


        #region Events
        private void lnkViewError_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Opens Errors.html with the shell's default handler. It relies on errorPath having
            // been set by an import earlier in the session.
            Process.Start(errorPath + @"\Errors.html");
        }

        private void lnkSkipped_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // The file name is selectedMonth converted to an int and cast to Month. This gives the
            // enum member's name, or the bare number when no member matches, followed by .txt.
            Process.Start(errorPath + @"\" + (Month)Common.ConvertToInt(selectedMonth) + ".txt");
        }


        private void SeldeNix_Load(object sender, EventArgs e)
        {
            // The title shows the file version read from the version resource of the executing
            // assembly's file.
            Text = "FENNORIX Bulk Import - Version " + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
        }
        #endregion
        /// <summary>
        /// A value record for a branch. Equals compares all five properties, and GetHashCode
        /// combines the same five properties, so branches with equal fields produce equal hashes.
        /// </summary>
        private struct Branch
        {
            public string Name
            {
                get { return m_Name; }
                set { m_Name = value; }
            }

            public string Pan
            {
                get { return m_Pan; }
                set { m_Pan = value; }
            }

            public string BranchCode
            {
                get { return m_BranchCode; }
                set { m_BranchCode = value; }
            }

            public int FormID
            {
                get { return m_FormID; }
                set { m_FormID = value; }
            }

            public int SerialNo
            {
                get { return m_SerialNo; }
                set { m_SerialNo = value; }
            }

            public bool Equals(Branch other)
            {
                if (Object.ReferenceEquals(other, null))
                {
                    return false;
                }

                if (Object.ReferenceEquals(this, other))
                {
                    return false;
                }
                // The string comparisons call Equals on this instance's Name, Pan and BranchCode,
                // which are ordinal and case-sensitive.
                return Name.Equals(other.Name) && Pan.Equals(other.Pan) && BranchCode.Equals(other.BranchCode) && FormID.Equals(other.FormID) && SerialNo.Equals(other.SerialNo);
            }

            public override int GetHashCode()
            {
                // A null Name or Pan contributes 0 to the hash instead of throwing.
                int hashName = Name == null ? 0 : Name.GetHashCode();
                int hashPan = Pan == null ? 0 : Pan.GetHashCode();
                int hashBranchCode = BranchCode.GetHashCode();
                int hashFormId = FormID.GetHashCode();
                int hashSerialNo = SerialNo.GetHashCode();
                // XOR keeps the result the same whatever order the fields are combined in. It also
                // means two identical field hashes cancel each other out; for example, FormID 5
                // and SerialNo 5 together contribute nothing.
                return hashName ^ hashPan ^ hashBranchCode ^ hashFormId ^ hashSerialNo;
            }
            /// <summary>
            /// In a default Branch the string fields start as null and the int fields as 0.
            /// </summary>
            private string m_Name;
            private string m_Pan;
            private string m_BranchCode;
            private int m_FormID;
            private int m_SerialNo;
        }
        /// <summary>
        /// A value record for one TDS amount, holding its ID, month-year key, branch, form type,
        /// account and amount. MonthYear is stored as a single int, and Amount is a double rather
        /// than a decimal.
        /// </summary>
        private struct TDSAmount
        {
            public int ID
            {
                get { return m_id; }
                set { m_id = value; }
            }

            public int MonthYear
            {
                get { return m_MonthYear; }
                set { m_MonthYear = value; }
            }

            public int BranchID
            {
                get { return m_BranchID; }
                set { m_BranchID = value; }
            }

            public string FormType
            {
                get { return m_FormType; }
                set { m_FormType = value; }
            }

            public string Account
            {
                get { return m_Account; }
                set { m_Account = value; }
            }

            public double Amount
            {
                get { return m_Amount; }
                set { m_Amount = value; }
            }
            private int m_id;
            private int m_MonthYear;
            private int m_BranchID;
            private string m_FormType;
            private string m_Account;
            private double m_Amount;
        }
    }
}
