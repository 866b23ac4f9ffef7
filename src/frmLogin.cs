/*
 * Collects a user name, password and authentication choice, and stores them in the URTdbUpdate
 * instance given to the constructor only when OK is clicked; Cancel closes the dialog with
 * DialogResult.Cancel and leaves that instance untouched. The server and database labels are set
 * once, in the constructor.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace URT2dbServicePack
{
	/// <summary>
	/// Login dialog: asks for the login that URTdbUpdate connects with, and writes it back to it.
	/// </summary>
	public class frmLogin : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label lblServer;
		private System.Windows.Forms.Label lblDatabase;
		private System.Windows.Forms.RadioButton rdbSQLAuthentication;
		private System.Windows.Forms.RadioButton rdbWindowsAuthentication;
		private System.Windows.Forms.Label lblUserName;
		private System.Windows.Forms.TextBox txtUserName;
		private System.Windows.Forms.Label lblPassword;
		private System.Windows.Forms.TextBox txtPassword;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnCancel;
		private URTdbUpdate m_objUpdate;

		public frmLogin(URTdbUpdate objUpdate, string strServer, string strDatabase)
		{
			InitializeComponent();
			m_objUpdate = objUpdate;
			lblServer.Text = "Server: " + strServer;
			lblDatabase.Text = "Database: " + strDatabase;
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.lblServer = new System.Windows.Forms.Label();
			this.lblDatabase = new System.Windows.Forms.Label();
			this.rdbSQLAuthentication = new System.Windows.Forms.RadioButton();
			this.rdbWindowsAuthentication = new System.Windows.Forms.RadioButton();
			this.lblUserName = new System.Windows.Forms.Label();
			this.txtUserName = new System.Windows.Forms.TextBox();
			this.lblPassword = new System.Windows.Forms.Label();
			this.txtPassword = new System.Windows.Forms.TextBox();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// lblServer
			// 
			this.lblServer.Location = new System.Drawing.Point(12, 12);
			this.lblServer.Name = "lblServer";
			this.lblServer.Size = new System.Drawing.Size(296, 18);
			this.lblServer.TabIndex = 0;
			// 
			// lblDatabase
			// 
			this.lblDatabase.Location = new System.Drawing.Point(12, 32);
			this.lblDatabase.Name = "lblDatabase";
			this.lblDatabase.Size = new System.Drawing.Size(296, 18);
			this.lblDatabase.TabIndex = 1;
			// 
			// rdbSQLAuthentication
			// 
			this.rdbSQLAuthentication.Checked = true;
			this.rdbSQLAuthentication.Location = new System.Drawing.Point(12, 58);
			this.rdbSQLAuthentication.Name = "rdbSQLAuthentication";
			this.rdbSQLAuthentication.Size = new System.Drawing.Size(296, 20);
			this.rdbSQLAuthentication.TabIndex = 2;
			this.rdbSQLAuthentication.Text = "SQL Server authentication";
			// 
			// rdbWindowsAuthentication
			// 
			this.rdbWindowsAuthentication.Location = new System.Drawing.Point(12, 80);
			this.rdbWindowsAuthentication.Name = "rdbWindowsAuthentication";
			this.rdbWindowsAuthentication.Size = new System.Drawing.Size(296, 20);
			this.rdbWindowsAuthentication.TabIndex = 3;
			this.rdbWindowsAuthentication.Text = "Windows authentication";
			// 
			// lblUserName
			// 
			this.lblUserName.Location = new System.Drawing.Point(12, 112);
			this.lblUserName.Name = "lblUserName";
			this.lblUserName.Size = new System.Drawing.Size(80, 20);
			this.lblUserName.TabIndex = 4;
			this.lblUserName.Text = "User name:";
			// 
			// txtUserName
			// 
			this.txtUserName.Location = new System.Drawing.Point(96, 110);
			this.txtUserName.Name = "txtUserName";
			this.txtUserName.Size = new System.Drawing.Size(212, 21);
			this.txtUserName.TabIndex = 5;
			// 
			// lblPassword
			// 
			this.lblPassword.Location = new System.Drawing.Point(12, 140);
			this.lblPassword.Name = "lblPassword";
			this.lblPassword.Size = new System.Drawing.Size(80, 20);
			this.lblPassword.TabIndex = 6;
			this.lblPassword.Text = "Password:";
			// 
			// txtPassword
			// 
			this.txtPassword.Location = new System.Drawing.Point(96, 138);
			this.txtPassword.Name = "txtPassword";
			this.txtPassword.PasswordChar = '*';
			this.txtPassword.Size = new System.Drawing.Size(212, 21);
			this.txtPassword.TabIndex = 7;
			// 
			// btnOK
			// 
			this.btnOK.Location = new System.Drawing.Point(152, 176);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(75, 23);
			this.btnOK.TabIndex = 8;
			this.btnOK.Text = "OK";
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(233, 176);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(75, 23);
			this.btnCancel.TabIndex = 9;
			this.btnCancel.Text = "Cancel";
			// 
			// frmLogin
			// 
			this.AcceptButton = this.btnOK;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(320, 211);
			this.Controls.Add(this.lblServer);
			this.Controls.Add(this.lblDatabase);
			this.Controls.Add(this.rdbSQLAuthentication);
			this.Controls.Add(this.rdbWindowsAuthentication);
			this.Controls.Add(this.lblUserName);
			this.Controls.Add(this.txtUserName);
			this.Controls.Add(this.lblPassword);
			this.Controls.Add(this.txtPassword);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.btnCancel);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "frmLogin";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Login";
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		private void btnOK_Click(object sender, System.EventArgs e)
		{
			m_objUpdate.m_strUserName = txtUserName.Text;
			m_objUpdate.m_strPassword = txtPassword.Text;
			m_objUpdate.bSQLAuthentication = rdbSQLAuthentication.Checked;
			// btnOK carries no DialogResult of its own, so the three values are stored before this
			// line closes the modal dialog; Enter comes here too through AcceptButton.
			this.DialogResult = System.Windows.Forms.DialogResult.OK;
		}
	}
}
