/*
 * A form that collects a financial year, month, file and credentials, then runs the import on a
 * background worker so the window stays responsive. The constructor fills the year and month
 * lists, adopts the designer's worker, and gives the shared import object its connection string
 * from settings before any import can start. DoWork validates and imports; ProgressChanged copies
 * the latest _status text to the label; RunWorkerCompleted reports a failure and shows the error
 * and skipped-lines links. Fields such as _status, _errorMsg and errorPath carry results from the
 * worker thread to the UI-thread handlers. Closing the form deletes the error report and
 * skipped-lines file left by the last Load.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Windows.Forms;
using Jalsano.Framework;
using Jalsano.TDS.BusinessObjects.Company;
using Jalsano.TDS.BusinessObjects.Users;
using SeldeNix.Properties;
using Jalsano.TDS.BusinessObjects;

#endregion

namespace SeldeNix
{
    #region SeldeNix Class
    public partial class SeldeNix : Form
    {
        #region Variable Declaration
        private System.ComponentModel.BackgroundWorker backgroundWorker1;
        private RadioButton rdbNonTdsImport;
        private RadioButton rdbTermDeposit;
        private Label lblForm;
        private TextBox txtPassword;
        private Label lblPassword;
        private TextBox txtUserName;
        private Label lblUserName;
        private LinkLabel lnkViewError;
        private Button btnClose;
        private Button btnLoad;
        private OpenFileDialog fileDialog;
        private Label lblStatus;
        private Label lblUploadFile;
        private Label lblMonth;
        private Label lblFinYear;
        private ComboBox cmbFinYear;
        private Button btnUpload;
        private TextBox txtPath;
        private ComboBox cmbMonth;
        private LinkLabel lnkSkipped;
        /// <summary>
        /// These fields are static, so every instance of this form shares them; quarter is what
        /// DoWork passes on to ImportTextFile.
        /// </summary>
        static int month = 0;
        static int quarter = 0;
        static string FinYear = string.Empty;
        static string FinancialYear = string.Empty;
        private SQLF012_Import bulkImp;
        private BackgroundWorker worker;
        /// <summary>
        /// Written during the work and read by ProgressChanged, which runs on the UI thread, so the
        /// label is never set from the worker thread.
        /// </summary>
        private string _status = string.Empty;
        private string _errorMsg = string.Empty;
        /// <summary>
        /// Starts at "0" and is converted to an int and cast to Month to name the skipped-lines
        /// file, so it must hold a numeric string.
        /// </summary>
        private string selectedMonth = "0";
        private string selectedFinYear = string.Empty;
        private string selectedFileType = string.Empty;
        private string fileName = string.Empty;
        private string sourceFilePath = string.Empty;
        private string branchFolder = string.Empty;
        private string errorPath = string.Empty;
        private DataTable branchTable;
        private List<CompanyBranch> branches;
        private List<State> stateList;
        private Dictionary<int, string> stateCodeDict = new Dictionary<int, string>();
        private User _authenticatedUser;
        private int ErrorRowNo = 1;
        #endregion

        public SeldeNix()
        {
            InitializeComponent();
            LoadFinYear();
            LoadMonth();
            worker = backgroundWorker1;
            // GetInstance hands back a shared import object, so its connection string is set here,
            // once, before any import uses it.
            bulkImp = SQLF012_Import.GetInstance();
            bulkImp.SetConnectionString(Settings.Default.ConnectionString);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            // The user's own file is never handed on for deletion: ImportTextFile works on its
            // copy in the work folder.
            if (Validation())
            {
                ImportTextFile(string.Empty, quarter);
            }
        }

        private void backgroundWorker1_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Shows whatever _status holds when the event arrives, so rapid updates may skip
            // intermediate messages.
            lblStatus.Text = _status;
        }

        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // e.Error is set only when DoWork threw; the message is shown but the links below are
            // still updated.
            if (e.Error != null)
            {
                MessageBox.Show(e.Error.Message, "Bulk Import", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            lnkViewError.Visible = _errorMsg.Length > 0;
            // The skipped-lines path is errorPath, a backslash, the Month name and ".txt", the
            // same name DeleteUploadedFilesOnClose removes.
            lnkSkipped.Visible = File.Exists(errorPath + @"\" + (Month)Common.ConvertToInt(selectedMonth) + ".txt");
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void SeldeNix_FormClosed(object sender, FormClosedEventArgs e)
        {
            DeleteUploadedFilesOnClose();
        }

        /// <summary>
        /// Appends a timestamped line to the log file beside the program.
        /// </summary>
        private void WriteLog(string message)
        {
            // AppendAllText creates the log if it is missing; each line starts with a
            // day/month/year 24-hour timestamp.
            File.AppendAllText(Application.StartupPath + @"\SeldeNix.log", DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " " + message + Environment.NewLine);
        }

        /// <summary>
        /// Removes the copy of the upload left in the work folder.
        /// </summary>
        private void DeleteFile()
        {
            // Both parts must be set, otherwise the built path would be only a folder or a bare
            // file name.
            if (branchFolder.Length > 0 && fileName.Length > 0)
            {
                Common.DeleteUploadedFiles(new string[] { branchFolder + @"\" + fileName });
            }
        }

        /// <summary>
        /// Removes the error report and the skipped-lines file that the last Load left in the work
        /// folder.
        /// </summary>
        private void DeleteUploadedFilesOnClose()
        {
            // An empty errorPath means no Load set a work folder, so there is nothing to remove.
            if (errorPath.Length > 0)
            {
                Common.DeleteUploadedFiles(new string[] { errorPath + @"\Errors.xml", errorPath + @"\Errors.html", errorPath + @"\" + (Month)Common.ConvertToInt(selectedMonth) + ".txt" });
            }
        }
    }
    #endregion
}
