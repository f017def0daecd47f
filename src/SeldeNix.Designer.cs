namespace SeldeNix
{
    partial class SeldeNix
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.lblMonth = new System.Windows.Forms.Label();
            this.cmbMonth = new System.Windows.Forms.ComboBox();
            this.lblFinYear = new System.Windows.Forms.Label();
            this.cmbFinYear = new System.Windows.Forms.ComboBox();
            this.lblUploadFile = new System.Windows.Forms.Label();
            this.txtPath = new System.Windows.Forms.TextBox();
            this.btnUpload = new System.Windows.Forms.Button();
            this.lblUserName = new System.Windows.Forms.Label();
            this.txtUserName = new System.Windows.Forms.TextBox();
            this.lblPassword = new System.Windows.Forms.Label();
            this.txtPassword = new System.Windows.Forms.TextBox();
            this.lblForm = new System.Windows.Forms.Label();
            this.rdbTermDeposit = new System.Windows.Forms.RadioButton();
            this.rdbNonTdsImport = new System.Windows.Forms.RadioButton();
            this.btnLoad = new System.Windows.Forms.Button();
            this.btnClose = new System.Windows.Forms.Button();
            this.lblStatus = new System.Windows.Forms.Label();
            this.lnkViewError = new System.Windows.Forms.LinkLabel();
            this.lnkSkipped = new System.Windows.Forms.LinkLabel();
            this.fileDialog = new System.Windows.Forms.OpenFileDialog();
            this.SuspendLayout();
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.WorkerReportsProgress = true;
            this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker1_DoWork);
            this.backgroundWorker1.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.backgroundWorker1_ProgressChanged);
            this.backgroundWorker1.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker1_RunWorkerCompleted);
            // 
            // lblMonth
            // 
            this.lblMonth.AutoSize = true;
            this.lblMonth.Location = new System.Drawing.Point(20, 23);
            this.lblMonth.Name = "lblMonth";
            this.lblMonth.Text = "Month";
            // 
            // cmbMonth
            // 
            this.cmbMonth.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbMonth.Location = new System.Drawing.Point(130, 20);
            this.cmbMonth.Name = "cmbMonth";
            this.cmbMonth.Size = new System.Drawing.Size(120, 21);
            this.cmbMonth.TabIndex = 0;
            // 
            // lblFinYear
            // 
            this.lblFinYear.AutoSize = true;
            this.lblFinYear.Location = new System.Drawing.Point(20, 53);
            this.lblFinYear.Name = "lblFinYear";
            this.lblFinYear.Text = "Financial Year";
            // 
            // cmbFinYear
            // 
            this.cmbFinYear.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbFinYear.Location = new System.Drawing.Point(130, 50);
            this.cmbFinYear.Name = "cmbFinYear";
            this.cmbFinYear.Size = new System.Drawing.Size(120, 21);
            this.cmbFinYear.TabIndex = 1;
            // 
            // lblUploadFile
            // 
            this.lblUploadFile.AutoSize = true;
            this.lblUploadFile.Location = new System.Drawing.Point(20, 83);
            this.lblUploadFile.Name = "lblUploadFile";
            this.lblUploadFile.Text = "Upload File";
            // 
            // txtPath
            // 
            this.txtPath.Location = new System.Drawing.Point(130, 80);
            this.txtPath.Name = "txtPath";
            this.txtPath.Size = new System.Drawing.Size(220, 20);
            this.txtPath.TabIndex = 2;
            // 
            // btnUpload
            // 
            this.btnUpload.Location = new System.Drawing.Point(360, 78);
            this.btnUpload.Name = "btnUpload";
            this.btnUpload.Size = new System.Drawing.Size(75, 23);
            this.btnUpload.TabIndex = 3;
            this.btnUpload.Text = "Upload";
            this.btnUpload.Click += new System.EventHandler(this.btnUpload_Click);
            // 
            // lblUserName
            // 
            this.lblUserName.AutoSize = true;
            this.lblUserName.Location = new System.Drawing.Point(20, 113);
            this.lblUserName.Name = "lblUserName";
            this.lblUserName.Text = "User Name";
            // 
            // txtUserName
            // 
            this.txtUserName.Location = new System.Drawing.Point(130, 110);
            this.txtUserName.Name = "txtUserName";
            this.txtUserName.Size = new System.Drawing.Size(160, 20);
            this.txtUserName.TabIndex = 4;
            // 
            // lblPassword
            // 
            this.lblPassword.AutoSize = true;
            this.lblPassword.Location = new System.Drawing.Point(20, 143);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.Text = "Password";
            // 
            // txtPassword
            // 
            this.txtPassword.Location = new System.Drawing.Point(130, 140);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.PasswordChar = '*';
            this.txtPassword.Size = new System.Drawing.Size(160, 20);
            this.txtPassword.TabIndex = 5;
            // 
            // lblForm
            // 
            this.lblForm.AutoSize = true;
            this.lblForm.Location = new System.Drawing.Point(20, 173);
            this.lblForm.Name = "lblForm";
            this.lblForm.Text = "Import";
            // 
            // rdbTermDeposit
            // 
            this.rdbTermDeposit.AutoSize = true;
            this.rdbTermDeposit.Checked = true;
            this.rdbTermDeposit.Location = new System.Drawing.Point(130, 171);
            this.rdbTermDeposit.Name = "rdbTermDeposit";
            this.rdbTermDeposit.TabIndex = 6;
            this.rdbTermDeposit.TabStop = true;
            this.rdbTermDeposit.Text = "TDS";
            // 
            // rdbNonTdsImport
            // 
            this.rdbNonTdsImport.AutoSize = true;
            this.rdbNonTdsImport.Location = new System.Drawing.Point(230, 171);
            this.rdbNonTdsImport.Name = "rdbNonTdsImport";
            this.rdbNonTdsImport.TabIndex = 7;
            this.rdbNonTdsImport.Text = "Non TDS";
            // 
            // btnLoad
            // 
            this.btnLoad.Location = new System.Drawing.Point(130, 205);
            this.btnLoad.Name = "btnLoad";
            this.btnLoad.Size = new System.Drawing.Size(75, 23);
            this.btnLoad.TabIndex = 8;
            this.btnLoad.Text = "Load";
            this.btnLoad.Click += new System.EventHandler(this.btnLoad_Click);
            // 
            // btnClose
            // 
            this.btnClose.Location = new System.Drawing.Point(215, 205);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(75, 23);
            this.btnClose.TabIndex = 9;
            this.btnClose.Text = "Close";
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // lblStatus
            // 
            this.lblStatus.Location = new System.Drawing.Point(20, 240);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(415, 30);
            // 
            // lnkViewError
            // 
            this.lnkViewError.AutoSize = true;
            this.lnkViewError.Location = new System.Drawing.Point(20, 278);
            this.lnkViewError.Name = "lnkViewError";
            this.lnkViewError.TabIndex = 10;
            this.lnkViewError.TabStop = true;
            this.lnkViewError.Text = "View Error(s)";
            this.lnkViewError.Visible = false;
            this.lnkViewError.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkViewError_LinkClicked);
            // 
            // lnkSkipped
            // 
            this.lnkSkipped.AutoSize = true;
            this.lnkSkipped.Location = new System.Drawing.Point(130, 278);
            this.lnkSkipped.Name = "lnkSkipped";
            this.lnkSkipped.TabIndex = 11;
            this.lnkSkipped.TabStop = true;
            this.lnkSkipped.Text = "View Skipped Record(s)";
            this.lnkSkipped.Visible = false;
            this.lnkSkipped.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkSkipped_LinkClicked);
            // 
            // fileDialog
            // 
            this.fileDialog.Filter = "Zip Files (*.zip)|*.zip|Text Files (*.txt)|*.txt";
            this.fileDialog.FileOk += new System.ComponentModel.CancelEventHandler(this.fileDialog_FileOk);
            // 
            // SeldeNix
            // 
            this.ClientSize = new System.Drawing.Size(455, 310);
            this.Controls.Add(this.lblMonth);
            this.Controls.Add(this.cmbMonth);
            this.Controls.Add(this.lblFinYear);
            this.Controls.Add(this.cmbFinYear);
            this.Controls.Add(this.lblUploadFile);
            this.Controls.Add(this.txtPath);
            this.Controls.Add(this.btnUpload);
            this.Controls.Add(this.lblUserName);
            this.Controls.Add(this.txtUserName);
            this.Controls.Add(this.lblPassword);
            this.Controls.Add(this.txtPassword);
            this.Controls.Add(this.lblForm);
            this.Controls.Add(this.rdbTermDeposit);
            this.Controls.Add(this.rdbNonTdsImport);
            this.Controls.Add(this.btnLoad);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.lnkViewError);
            this.Controls.Add(this.lnkSkipped);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "SeldeNix";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Bulk Import";
            this.Load += new System.EventHandler(this.SeldeNix_Load);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.SeldeNix_FormClosed);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
