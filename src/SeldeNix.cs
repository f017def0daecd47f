#region Using Directives

using System.Windows.Forms;
using Jalsano.Framework.Common;
using Jalsano.Framework.DB;
using System.Data.OleDb;
using SeldeNix.Properties;
using OleDbType = System.Data.OleDb.OleDbType;
using Jalsano.TDS.BusinessObjects;
using Jalsano.TDS.ManagerLayer;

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
        private Label label2;
        private ComboBox cmbFinYear;
        private Button btnUpload;
        private TextBox txtPath;
        private ComboBox cmbMonth;
        private LinkLabel lnkSkipped;
        /// <summary>
        /// These four fields are static, so every instance of this form shares them; opening a
        /// second form overwrites the selection of the first.
        /// </summary>
        static int month = 0;
        static int quarter = 0;
        static string FinYear = string.Empty;
        static string FinancialYear = string.Empty;
        #endregion

        protected override void Dispose(bool disposing)
        {
            // components is null when the designer added no components, so the check is needed.
            // Managed members are released only on an explicit dispose, never from the finalizer.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            // Call the base last so the Form releases its own window handle and controls after
            // ours.
            base.Dispose(disposing);
        }
    }
    #endregion
}
