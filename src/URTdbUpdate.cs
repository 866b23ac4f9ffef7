/*
 * Runs a one-shot database upgrade inside a dialog's Load event. It reads the UI language from the
 * registry and opens a SQL Server connection from command-line arguments or an application config
 * file, asking for a login when that fails. It then runs the release scripts in arrayReleaseSP
 * whose version is above the database's, re-reading the Misc version row after each one. For RU or
 * PL installs a language script follows, unless Misc already records a language update. Results
 * appear in message boxes whose text comes from resources keyed by a base id plus a language
 * offset, and the form then closes.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data;
using System.Data.SqlClient;
using Microsoft.Win32;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Xml;
using System.Text.RegularExpressions;

namespace URT2dbServicePack
{
	/// <summary>
	/// Summary description for URTdbUpdate.
	/// </summary>
	public class URTdbUpdate : System.Windows.Forms.Form
	{
        /// <summary>
        /// Versions are compared as integers with the dots removed, so this becomes 243002; every
        /// version compared must keep the same digit layout for integer order to match release
        /// order.
        /// </summary>
        private const string LATEST_VERSION = "2.4.3.002";
        /// <summary>
        /// Appears in the window title after the words Service Pack.
        /// </summary>
        private const string SERVICE_PACK = "4";
		private System.ComponentModel.Container components;
		/// <summary>
		/// Offset added to every resource id: 0, 100, 200, 300 or 400 from GetSelectedLanguage, so
		/// base id 104 with offset 200 loads resource "304".
		/// </summary>
		public int m_LanguageID;
		private System.Windows.Forms.Label lbDBUpdate;
		private System.Windows.Forms.GroupBox grbUpdate;
		private System.Windows.Forms.Label lblStatus;
		public System.Windows.Forms.StatusBar staUpdate;
		private System.Windows.Forms.StatusBarPanel statusBarPanelServer;
		private System.Windows.Forms.StatusBarPanel statusBarPanelDatabase;
		/// <summary>
		/// Each entry is "version|script file" and must stay in ascending version order, since
		/// ExecuteUpdateScript walks the array front to back. File names are relative, so
		/// File.Exists and File.OpenRead resolve them against the process working directory.
		/// </summary>
		private System.String [] arrayReleaseSP = {"2.4.2.000|URT2dbUpdateSPBaseline.sql", "2.4.3.002|URT2dbUpdateSP243002.sql"};
		/// <summary>
		/// Command-line values by position: 0 server, 1 database, 2 user, 3 password, 5 optional
		/// "w" for integrated security; position 4 is never read. They are used only when at least
		/// five are given.
		/// </summary>
		private System.Collections.ArrayList m_arrUpdateInfo = new System.Collections.ArrayList();
		public string m_strUserName = string.Empty;
		/// <summary>
		/// Read after the login dialog returns OK to choose between SQL and integrated security for
		/// the rebuilt connection string.
		/// </summary>
		public bool bSQLAuthentication = true;
		public string m_strPassword = string.Empty;
		/// <summary>
		/// Database name used by the script runner, the AUTO_CLOSE statement and the shrink
		/// statement.
		/// </summary>
		private string m_strDatabase = string.Empty;

		/// <summary>
		/// Only stores the argument list; no connection is attempted until the Load event runs
		/// OpenSQLConnection.
		/// </summary>
		public URTdbUpdate(System.Collections.ArrayList arrUpdateInfo)
		{
			InitializeComponent();
			m_arrUpdateInfo = arrUpdateInfo;
		}
        
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
				if (components != null) 
				{
					components.Dispose();
				}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(URTdbUpdate));
            this.lbDBUpdate = new System.Windows.Forms.Label();
            this.grbUpdate = new System.Windows.Forms.GroupBox();
            this.lblStatus = new System.Windows.Forms.Label();
            this.staUpdate = new System.Windows.Forms.StatusBar();
            this.statusBarPanelServer = new System.Windows.Forms.StatusBarPanel();
            this.statusBarPanelDatabase = new System.Windows.Forms.StatusBarPanel();
            this.grbUpdate.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.statusBarPanelServer)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.statusBarPanelDatabase)).BeginInit();
            this.SuspendLayout();
            // 
            // lbDBUpdate
            // 
            this.lbDBUpdate.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbDBUpdate.Location = new System.Drawing.Point(80, 144);
            this.lbDBUpdate.Name = "lbDBUpdate";
            this.lbDBUpdate.Size = new System.Drawing.Size(320, 36);
            this.lbDBUpdate.TabIndex = 0;
            this.lbDBUpdate.Text = "Updating the database.  Please wait...";
            // 
            // grbUpdate
            // 
            this.grbUpdate.BackColor = System.Drawing.Color.White;
            this.grbUpdate.Controls.Add(this.lblStatus);
            this.grbUpdate.Location = new System.Drawing.Point(-8, -16);
            this.grbUpdate.Name = "grbUpdate";
            this.grbUpdate.Size = new System.Drawing.Size(524, 96);
            this.grbUpdate.TabIndex = 1;
            this.grbUpdate.TabStop = false;
            // 
            // lblStatus
            // 
            this.lblStatus.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblStatus.Location = new System.Drawing.Point(24, 36);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(220, 24);
            this.lblStatus.TabIndex = 0;
            this.lblStatus.Text = "Setup Status";
            // 
            // staUpdate
            // 
            this.staUpdate.Location = new System.Drawing.Point(0, 290);
            this.staUpdate.Name = "staUpdate";
            this.staUpdate.Panels.AddRange(new System.Windows.Forms.StatusBarPanel[] {
            this.statusBarPanelServer,
            this.statusBarPanelDatabase});
            this.staUpdate.ShowPanels = true;
            this.staUpdate.Size = new System.Drawing.Size(498, 22);
            this.staUpdate.SizingGrip = false;
            this.staUpdate.TabIndex = 2;
            // 
            // statusBarPanelServer
            // 
            this.statusBarPanelServer.Icon = ((System.Drawing.Icon)(resources.GetObject("statusBarPanelServer.Icon")));
            this.statusBarPanelServer.Width = 250;
            // 
            // statusBarPanelDatabase
            // 
            this.statusBarPanelDatabase.Icon = ((System.Drawing.Icon)(resources.GetObject("statusBarPanelDatabase.Icon")));
            this.statusBarPanelDatabase.Width = 250;
            // 
            // URTdbUpdate
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
            this.ClientSize = new System.Drawing.Size(498, 312);
            this.Controls.Add(this.staUpdate);
            this.Controls.Add(this.grbUpdate);
            this.Controls.Add(this.lbDBUpdate);
            this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "URTdbUpdate";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "DB Update";
            this.Load += new System.EventHandler(this.URTdbUpdate_Load);
            this.grbUpdate.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.statusBarPanelServer)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.statusBarPanelDatabase)).EndInit();
            this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Main program entry point.
		/// </summary>
		/// <param name="args"></param>
		[STAThread]
		static void Main(string[] args)
		{
			// Any exception escaping the form is shown in a message box instead of ending the
			// process unhandled.
			try
			{
				ArrayList arrUpdateInfo = new ArrayList();
			
				if ( args.Length > 0 ) 
				{
					for ( int iIndex = 0; iIndex < args.Length; iIndex++ ) 
					{
						arrUpdateInfo.Add(args[iIndex]);
					}
				}
			
				// Run blocks until the form closes, and the whole update happens inside the Load
				// handler.
				System.Windows.Forms.Application.Run(new URTdbUpdate(arrUpdateInfo));
			}
			catch (Exception err)
			{
				MessageBox.Show(err.Message, err.Source.ToString(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			}
		}

		/// <summary>
		/// The order matters: the language offset must be set before any resource text is loaded,
		/// and the connection must be open before the version and language scripts run.
		/// </summary>
		private void URTdbUpdate_Load(object sender, System.EventArgs e)
		{
			string strError = string.Empty;

			//Get the selected language from the registry
			m_LanguageID = GetSelectedLanguage(out strError);
			//--------------------------------------------
			
			Show();
			string sServicePack = "Service Pack " + SERVICE_PACK;
			this.Text = string.Format("{0} - {1}", GetProductName(), sServicePack);
			// Example: base 116 with the offset 100 loads resource "216".
			lblStatus.Text = LoadResourceText(116 + m_LanguageID);
			lbDBUpdate.Text = LoadResourceText(103 + m_LanguageID);
			// The panels get only their labels here; OpenSQLConnection appends the server and
			// database names after a successful connect.
			statusBarPanelServer.Text = String.Format("{0} {1}", LoadResourceText(107 + m_LanguageID), "");
			statusBarPanelDatabase.Text = String.Format("{0} {1}", LoadResourceText(108 + m_LanguageID), "");
			// Repaints now because the database work below blocks the message loop until it
			// finishes.
			Refresh();
			Cursor = Cursors.WaitCursor;	// HourGlass Cursor

			//Open the database connection
			SqlConnection objConn = new SqlConnection();
			// On failure the form closes at once; the connection never opened, so there is nothing
			// to close.
			if (!OpenSQLConnection(objConn, out strError))
			{
				strError = string.Format("{0}\n{1}", strError, LoadResourceText(105 + m_LanguageID));
				MessageBox.Show(strError, GetProductName(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				Close();
				return;
			}

			// True means every applicable script succeeded, so the first branch below is the
			// success path.
			bool bError = ExecuteUpdateScript(objConn, out strError);
			Cursor = Cursors.Default;

			if (bError)
			{
				// Resource 104 is appended to any text the update step left, or used alone when
				// that text is empty.
				if ( strError.Length > 0)
				{
					strError = strError + "\n" + LoadResourceText(104 + m_LanguageID);
				}
				else
				{
					strError = LoadResourceText(104 + m_LanguageID);
				}

				
				// The language step runs only after a successful version update, and its out
				// parameter replaces strError, so the final message is built from this step's
				// result.
				bError = DBUpdateLocalizationTables(objConn, out strError);
				if(bError)
				{
					if ( strError.Length > 0)
					{
						strError = strError + "\n" + LoadResourceText(104 + m_LanguageID);
					}
					else
					{
						strError = LoadResourceText(104 + m_LanguageID);
					}

				}
				else
				{
					strError = string.Format("{0}\n{1}", strError, LoadResourceText(105 + m_LanguageID));
				}
				
				// Ensures the message box never shows an empty message.
				if (strError.Length == 0)
				{
					strError = LoadResourceText(104 + m_LanguageID);
				}

				MessageBox.Show(strError, GetProductName(), MessageBoxButtons.OK, MessageBoxIcon.Information);
				objConn.Close();
				objConn.Dispose();
			}
			else
			{
				// Example: a database already at LATEST_VERSION returns false with resource 120,
				// so the user sees that text followed by resource 105.
				strError = string.Format("{0}\n{1}", strError, LoadResourceText(105 + m_LanguageID));
				MessageBox.Show(strError, GetProductName(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				objConn.Close();
				objConn.Dispose();
			}

			Close();
		}

		/// <summary>
		/// Returns true when all applicable scripts ran. It returns false with a message when the
		/// version cannot be read, the database is already current, or a script fails.
		/// </summary>
		private bool ExecuteUpdateScript(SqlConnection objConn, out string strError)
		{
			strError = "";
				
			try
			{
				string [] arrRelease = null;
				int iVersion;
				string strVersion = null;

				bool bReturn = true;

				// When the Version row is missing, GetMiscVersion closes and disposes the
				// connection itself.
				if(!GetMiscVersion(objConn, out strVersion, out iVersion, out strError))
				{
					return false;
				}

				if (iVersion == System.Convert.ToInt32(LATEST_VERSION.Replace(".", "")))
				{
					strError = LoadResourceText(120 + m_LanguageID);
					return false;
				}

				// bReturn is still true here, so the loop always runs.
				if (bReturn)
				{
					foreach (string strRelease in arrayReleaseSP)
					{
						arrRelease = strRelease.Split('|');
						int iDBRelease = System.Convert.ToInt32(arrRelease[0].Replace(".", ""));
						string strDBSQLScript = arrRelease[1];
						
						// Example: a database at 242000 skips the baseline entry, since 242000 is
						// not less than 242000, and runs only the 243002 script. A database at
						// 241000 runs both scripts, in array order.
						if (iVersion < iDBRelease)
						{
							bReturn = DBUpdate(strDBSQLScript, strVersion, objConn, out strError);
							if(!bReturn)
							{
								break;
							}

							// Re-reading makes the next entry compare against whatever version
							// Misc holds after this script.
							bReturn = GetMiscVersion(objConn, out strVersion, out iVersion, out strError);
							if(!bReturn)
							{
								break;
							}
						}
					}
				}

				return bReturn;
			}
			catch(Exception e)
			{
				strError = e.Message;
				return false;
			}
		}

		private bool GetMiscVersion(SqlConnection objConn, out string strVersion, out int iVersion, out string strError)
		{
			iVersion = 0;

			strVersion = "";
			strError = "";

			try
			{
				string strSql = "Select Description From Misc Where Name = 'Version'";
				
				SqlCommand objCmd = objConn.CreateCommand();
				objCmd.CommandType = CommandType.Text;
				objCmd.CommandText = strSql;

				strVersion = (string)objCmd.ExecuteScalar();
				if(strVersion == null)
				{
					// No row: the connection is closed and disposed here, so callers must not use
					// it after a false result.
					strError = LoadResourceText(117 + m_LanguageID);
					objConn.Close();
					objConn.Dispose();
				
					return false;
				}

				// Text that is not all digits once the dots are removed, or that overflows Int32,
				// throws and comes back as the error message.
				iVersion = System.Convert.ToInt32(strVersion.Replace(".", ""));

				return true;
			}
			catch(SqlException err)
			{
				strError = err.Message;
				return false;
			}
			catch(Exception e)
			{
				strError = e.Message;
				return false;
			}
		}

		/// <summary>
		/// Tries credentials from the arguments or the config file first, and offers the login
		/// dialog once if that open fails. It then checks db_owner membership and offers one more
		/// login if the check fails. On success it fills the status bar.
		/// </summary>
		private bool OpenSQLConnection(SqlConnection objConn, out string strError)
		{
			string strServer = string.Empty;
			bool bTrustedConnection = false;

			strError = string.Empty;

			//minimum update info
			if ( m_arrUpdateInfo.Count >= 5)
			{
				// With fewer than five arguments the config file is used instead; if that file is
				// missing, server, database and credentials all stay empty.
				strServer     = m_arrUpdateInfo[0].ToString();
				m_strDatabase = m_arrUpdateInfo[1].ToString();
				m_strUserName = m_arrUpdateInfo[2].ToString();
				m_strPassword = m_arrUpdateInfo[3].ToString();
				if ( m_arrUpdateInfo.Count > 5 && m_arrUpdateInfo[5] != null )
				{
					// Only a sixth argument equal to "w", in any case, selects integrated
					// security.
					bTrustedConnection = m_arrUpdateInfo[5].ToString().ToLower() == "w";
				}
			}
			else
			{
				string strConfigFile = GetConfigFile();
				if (strConfigFile.Length > 0 && System.IO.File.Exists(strConfigFile))
				{
					strServer = GetConfigValueWithDefault("Server", "");
					m_strDatabase = GetConfigValueWithDefault("Database", "");
					m_strUserName = GetConfigValueWithDefault("Uid", "");

					m_strPassword = GetConfigValueWithDefault("Pwd", "");
					// A stored password whose length is not a positive multiple of 8 decodes to an
					// empty string.
					m_strPassword = UpcDecrypt(m_strPassword);
				}
			}

			string strConnection = string.Empty;
			// The two strings differ only in Integrated Security; the user and password are
			// included either way.
			if (bTrustedConnection)
			{
				strConnection = string.Format("Persist Security Info=False;Integrated Security=true; server={0}; database={1}; User ID = {2}; Password = {3}; Connect Timeout=30", strServer, m_strDatabase, m_strUserName,m_strPassword);
			}
			else
			{
				strConnection = string.Format("Persist Security Info=False;Integrated Security=false; server={0}; database={1}; User ID = {2}; Password = {3}; Connect Timeout=30", strServer, m_strDatabase, m_strUserName, m_strPassword);
			}
			objConn.ConnectionString = strConnection;
			
			// OpenConnection reports failure through its return value and exception text instead
			// of throwing.
			bool bOpen = OpenConnection(objConn, out strError);
			if(!bOpen)
			{
				// After OK, the connection string is rebuilt from this form's bSQLAuthentication,
				// m_strUserName and m_strPassword, while the server and database stay as found
				// above.
				frmLogin frmLI = new frmLogin(this, strServer, m_strDatabase);
	
				System.Windows.Forms.DialogResult dr = frmLI.ShowDialog();
				if(dr == System.Windows.Forms.DialogResult.OK)
				{
					Refresh();
					if(this.bSQLAuthentication == true)
					{
						//SQL Authentication (Have to pass username and password with connection string)
						strConnection = string.Format("Persist Security Info=False;Integrated Security=false;server={0};database={1}; User ID={2}; Password={3}; Connect Timeout=30", strServer, m_strDatabase, m_strUserName, m_strPassword);
					}
					else
					{
						//Windows Authentication (No username and password needed with connection string)
						strConnection = string.Format("Persist Security Info=False;Integrated Security=true;server={0};database={1}; User ID={2}; Password={3}; Connect Timeout=30", strServer, m_strDatabase, m_strUserName, m_strPassword);
					}

					objConn.ConnectionString = strConnection;
					// Only one retry is made; a second failure returns false with the open error
					// text.
					if(!OpenConnection(objConn, out strError))
					{
						return false;
					}
				}
				else
				{
					return false;
				}
			}

			// A result of 1 means the login is in db_owner; 0 drops the connection and asks for
			// other credentials.
			string strSQL = "select IS_MEMBER('db_owner')";
			SqlCommand objCmd = objConn.CreateCommand();
			objCmd.CommandType = CommandType.Text;
			objCmd.CommandText = strSQL;
			int iResult = (int)objCmd.ExecuteScalar();
			
			if(iResult == 0)
			{
				objCmd.Dispose();

				// Closes and disposes; the loop ends once the state is no longer Open.
				while(objConn.State == ConnectionState.Open)
				{
					objConn.Close();
					objConn.Dispose();
				}
				// Message built from resources 100, 101 and 102 around the user name.
				strError = string.Format("{0} '{1}' {2}\n{3}", LoadResourceText(100 + m_LanguageID), m_strUserName, LoadResourceText(101 + m_LanguageID), LoadResourceText(102 + m_LanguageID));
				System.Windows.Forms.MessageBox.Show(strError, GetProductName(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);

				//reset the strError message for showing to the user later.
				strError = string.Empty;

				// After this second login the code goes straight to the status text without
				// querying IS_MEMBER again.
				frmLogin frmLI = new frmLogin(this, strServer, m_strDatabase);
	
				System.Windows.Forms.DialogResult dr = frmLI.ShowDialog();
				if(dr == System.Windows.Forms.DialogResult.OK)
				{
					Refresh();
					if(this.bSQLAuthentication == true)
					{
						//SQL Authentication (Have to pass username and password with connection string)
						strConnection = string.Format("Persist Security Info=False;Integrated Security=false;server={0};database={1}; User ID={2}; Password={3}; Connect Timeout=30", strServer, m_strDatabase, m_strUserName, m_strPassword);
					}
					else
					{
						//Windows Authentication (No username and password needed with connection string)
						strConnection = string.Format("Persist Security Info=False;Integrated Security=true;server={0};database={1}; User ID={2}; Password={3}; Connect Timeout=30", strServer, m_strDatabase, m_strUserName, m_strPassword);
					}

					objConn.ConnectionString = strConnection;
					if(!OpenConnection(objConn, out strError))
					{
						return false;
					}
				}
				else
				{
					return false;
				}
			}

			statusBarPanelServer.Text = String.Format("{0} {1}", LoadResourceText(118 + m_LanguageID), strServer);
			statusBarPanelDatabase.Text = String.Format("{0} {1}", LoadResourceText(119 + m_LanguageID), m_strDatabase);
			Refresh();
			return true;
		}

		/// <summary>
		/// Runs one script when the database version is between 200001 and LATEST_VERSION.
		/// AUTO_CLOSE is turned off first and the compatibility level is set afterwards. An equal
		/// version returns true with a message; any other version returns false with resource 117
		/// and the version text.
		/// </summary>
		private bool DBUpdate(string strSQLFile, string strDBVersion, SqlConnection objConn, out string strError)
		{
			strError = string.Empty;
				
			try
			{
				// Resource 106 is a format string that takes the missing file name.
				if(!File.Exists(strSQLFile))
				{
					strError = string.Format(LoadResourceText(106 + m_LanguageID), strSQLFile);
					return false;
				}

				int iDBVersion = System.Convert.ToInt32(strDBVersion.Replace(".", ""));
				int iAppVersion = System.Convert.ToInt32(LATEST_VERSION.Replace(".", ""));
				//check for the new database version
				if (iDBVersion >= 200001 && iDBVersion < iAppVersion)
				{
					// Doubling ] keeps a database name containing ] valid inside the bracketed
					// identifier.
					string strSQL = string.Format("ALTER DATABASE [{0}] SET AUTO_CLOSE OFF", m_strDatabase.Replace("]", "]]"));
					this.ExecuteSqlCommand(objConn, strSQL);
					this.ExecuteSqlScript(objConn, m_strDatabase, strSQLFile);
					// Takes the server's major version, the part of ProductVersion before the
					// first dot, and multiplies it by 10. Major 11 gives 110, which lies in 91 to
					// 120 and so runs SET COMPATIBILITY_LEVEL = 110; exactly 90 uses
					// sp_dbcmptlevel; any other value changes nothing.
					strSQL = "DECLARE @CompLevel INT DECLARE @DbName nvarchar(128), @sql nvarchar(200) SET @DbName = DB_NAME() SELECT @CompLevel = ISNULL((CAST(SUBSTRING(CAST(SERVERPROPERTY('ProductVersion') AS NVARCHAR(128)), 1, CHARINDEX('.', CAST(SERVERPROPERTY('ProductVersion') AS NVARCHAR(128))) - 1) AS INT)), 0) SET @CompLevel = @CompLevel * 10 IF (@CompLevel = 90) BEGIN EXEC sp_dbcmptlevel @DbName, @CompLevel END ELSE IF ((@CompLevel > 90) AND (@CompLevel <= 120)) BEGIN SET @sql = 'ALTER DATABASE ' +  quotename(@DbName) + ' SET COMPATIBILITY_LEVEL = ' + CAST(@CompLevel AS VARCHAR(3)) EXEC(@sql) END";
					this.ExecuteSqlCommand(objConn, strSQL);
				}
				else if (iDBVersion == iAppVersion)
				{
					strError = LoadResourceText(120 + m_LanguageID);
				}
				else
				{
					strError = LoadResourceText(117 + m_LanguageID) + " " + strDBVersion;
					return false;
				}
				
				return true;
			}
			catch(SqlException err)
			{
				strError = err.Message;
				return false;
			}
			catch(Exception e)
			{
				strError = e.Message;
				return false;
			}
		}

		/// <summary>
		/// Reads LanguageID from the registry again because the offset mapping has no RU or PL
		/// case. Returns true when no language script is needed or when one ran successfully.
		/// </summary>
		private bool DBUpdateLocalizationTables(SqlConnection objConn, out string strError)
		{
			strError = string.Empty;

			try
			{
				//connection
				if (objConn.State != ConnectionState.Open)
				{
					strError = LoadResourceText(105 + m_LanguageID);
					return false;
				}
				
				RegistryKey RK;
				string strLanguageID = string.Empty;
				string strRegKey = this.getRegKey();
				// A missing registry key returns false with resource 115.
				RK = Registry.LocalMachine.OpenSubKey(strRegKey, false);
				if (RK == null)
				{
					strError = this.LoadResourceText(115 + this.m_LanguageID);
					return false;
				}
				// getRegistryValue exits the process when the value is missing, so strLanguageID
				// is not null after this call.
				getRegistryValue(out strLanguageID, RK, "LanguageID");
				strLanguageID = strLanguageID.ToUpper().Trim();
				RK.Close();
				
				bool bError = true;

				//Run further scripts for Russian and Polish language
				if(strLanguageID == "RU" || strLanguageID == "PL")
				{
					//Check whether Russian and Polish data localization tables are already updated or not
					if (!IsLanguageUpdated(objConn, strLanguageID, out strError))
					{
						// If the Misc query itself fails it returns false, so the script is still
						// attempted and strError is overwritten by that attempt.
						bError = this.DBUpdateRussianPolishTables(objConn, strLanguageID, out strError);
					}
				}

				return bError;
			}
			catch(Exception e)
			{
				strError = e.Message;
				return false;
			}
		}

		private bool IsLanguageUpdated(SqlConnection objConn, string strLanguage, out string strError)
		{
			strError = "";

			//Query to select record from Misc table where Name = 'LanguageUpdate'. 
			//If the record exists then it means the language has been updated already. Hence, return true else false.
			try
			{
				string strSql = "SELECT Description FROM Misc WHERE Name = 'LanguageUpdate'";
				
				SqlCommand objCmd = objConn.CreateCommand();
				objCmd.CommandType = CommandType.Text;
				objCmd.CommandText = strSql;

				string strIsLanguageUpdated = (string)objCmd.ExecuteScalar();
				// Any non-empty Description counts as updated; no row, NULL or an empty value
				// counts as not updated.
				return !(String.IsNullOrEmpty(strIsLanguageUpdated));
			}
			catch(Exception e)
			{
				strError = e.Message;
				return false;
			}
		}

		/// <summary>
		/// Picks the script by language code; any code other than RU or PL leaves the name empty,
		/// and the file check then fails with resource 106.
		/// </summary>
		private bool DBUpdateRussianPolishTables(SqlConnection objConn, string strLanguage, out string strError)
		{
			strError = string.Empty;
				
			try
			{
				string strScriptFileName = string.Empty;
				if(strLanguage == "RU")
				{
					strScriptFileName = @"SQLQueryForRussian.sql";
				}
				else if(strLanguage == "PL")
				{
					strScriptFileName = @"SQLQueryForPolish.sql";
				}
				// The file name is relative, so it is looked up in the working directory.
				if(!File.Exists(strScriptFileName))
				{
					strError = string.Format(LoadResourceText(106 + m_LanguageID), strScriptFileName);
					return false;
				}
				this.ExecuteSqlScript(objConn, m_strDatabase, strScriptFileName);
				return true;
			}
			catch(SqlException err)
			{
				strError = err.Message;
				return false;
			}
			catch(Exception e)
			{
				strError = e.Message;
				return false;
			}
		}

		/// <summary>
		/// Reads the whole script and blanks out compatibility-level and usp_reset_autoclose
		/// statements by text replacement. It then runs the GO-separated batches in one transaction
		/// and commits, and finally shrinks the database if the Misc version is in range.
		/// Exceptions propagate to the caller.
		/// </summary>
		private void ExecuteSqlScript(SqlConnection connection, string strDatabase, string strSqlFile)
		{
			try
			{
				string strSql = string.Empty;
				using (FileStream fs = File.OpenRead(strSqlFile))
				{
					StreamReader sr = new StreamReader(fs);
					strSql = sr.ReadToEnd();
					if(!string.IsNullOrEmpty(strSql))
					{
						//remove script lines related to change compatibility level as per database versions.
						//And those changes already applied while publishing new script files.
						strSql = strSql.Replace("exec sp_dbcmptlevel @DbName, @CompLevel", "return");
					}
					// These replacements are exact, case-sensitive matches, so a script that
					// spells these statements differently runs them unchanged.
					strSql = strSql.Replace("SET @sql = 'ALTER DATABASE ' +  quotename(@DbName) + ' SET COMPATIBILITY_LEVEL = ' + CAST(@CompLevel AS VARCHAR(3))", "SET @sql = 'return'");
					strSql = strSql.Replace("exec usp_reset_autoclose", "");
				}
				// Splits only at a line that starts with GO, in any case, followed directly by
				// CRLF; GO followed by LF alone, by trailing spaces, or at the end of the file
				// stays inside a batch.
				Regex splitter = new Regex(@"^GO\r\n", RegexOptions.Multiline | RegexOptions.IgnoreCase);

				// Split drops the GO lines themselves and can yield empty pieces, for example when
				// the file starts with GO.
				string[] batches = splitter.Split(strSql);
				// Every batch in this file shares one transaction, so the file is applied all or
				// nothing for SQL errors.
				SqlTransaction transaction = connection.BeginTransaction();
				using (SqlCommand cmd = connection.CreateCommand())
				{
					cmd.Connection = connection;
					cmd.Transaction = transaction;
					// A timeout of 0 removes the command time limit, so long batches are not cut
					// off.
					cmd.CommandTimeout = 0;
					foreach (string batch in batches)
					{
						// Skips empty pieces left by the split.
						if (batch.Length > 0)
						{
							cmd.CommandText = batch;
							cmd.CommandType = CommandType.Text;
							try
							{
								cmd.ExecuteNonQuery();
							}
							catch (SqlException)
							{
								// Rolls back every batch already run from this file, then rethrows
								// so DBUpdate reports the SQL message.
								transaction.Rollback();
								throw;
							}
						}
					}
				}
				// Commit happens only after every batch has run.
				transaction.Commit();

				//shrink the database.
				if(connection != null)
				{
					// Shrinks only when the Misc version lies between 222004 and LATEST_VERSION
					// (243002), aiming for 5 percent free space; single quotes are doubled for the
					// N'' literal.
					strSql = string.Format("IF EXISTS (SELECT name FROM Misc WHERE Name = 'Version' and (CAST(REPLACE(Description, '.', '') AS INT)  >= CAST(REPLACE('2.2.2.004', '.', '') AS INT) AND CAST(REPLACE(Description, '.', '') AS INT) <= CAST(REPLACE('{0}', '.', '') AS INT))) DBCC SHRINKDATABASE (N'{1}', 5)", LATEST_VERSION, strDatabase.Replace("'", "''"));
					ExecuteSqlCommand(connection, strSql);
				}
			}
			catch (Exception)
			{
				throw;
			}
		}

		/// <summary>
		/// Runs one statement with no time limit, and errors propagate to the caller's catch.
		/// </summary>
		private void ExecuteSqlCommand(SqlConnection connection, string strSQL)
		{
			try
			{
				SqlCommand objCmd = connection.CreateCommand();
				objCmd.Connection = connection;
				objCmd.CommandText = strSQL;
				objCmd.CommandType = CommandType.Text;
				objCmd.CommandTimeout = 0;
				objCmd.ExecuteNonQuery();
			}
			catch(SqlException)
			{
				throw;
			}
		}

		/// <summary>
		/// Creates a ResourceManager on each call and looks up the id as decimal text, so 104 + 300
		/// reads "404"; a missing key yields null.
		/// </summary>
		public string LoadResourceText(int iID)
		{
			string strResourceText;
			
			ResourceManager RM = new ResourceManager("URT2dbServicePack.resources",System.Reflection.Assembly.GetExecutingAssembly());
			
			strResourceText = iID.ToString();
			strResourceText = RM.GetString(strResourceText);

			return strResourceText;
		}
		//Gets the selected Language for the current PC
		public int GetSelectedLanguage(out string strError)
		{
			// Maps EN, DE, FR, IT and ES to offsets 0 to 400; RU, PL and any other code fall back
			// to 0, the same as EN. m_LanguageID is also set directly here.
			strError = string.Empty;

			int iReturn = 0;

			try
			{
				RegistryKey RK;
				string strLanguageID = string.Empty;
				string strRegKey = this.getRegKey();
				RK = Registry.LocalMachine.OpenSubKey(strRegKey, false);
				if (RK == null)
				{
					strError = this.LoadResourceText(115 + this.m_LanguageID);
					return 0;
				}
				getRegistryValue(out strLanguageID, RK, "LanguageID");
				strLanguageID = strLanguageID.ToUpper().Trim();
				RK.Close();
                // The code is already upper-cased and trimmed, so " de" matches "DE".
                switch (strLanguageID)
                {
                    case "EN":
                        m_LanguageID = 0;
                        break;
                    case "DE":
                        m_LanguageID = 100;
                        break;
                    case "FR":
                        m_LanguageID = 200;
                        break;
                    case "IT":
                        m_LanguageID = 300;
                        break;
                    case "ES":
                        m_LanguageID = 400;
                        break;
                    default:
                        m_LanguageID = 0;
                        break;
                }

                iReturn = m_LanguageID;
			}
			catch(Exception e)
			{
				strError = e.Message;
				return 0;
			}

			return iReturn;
		}

		//Open the registry key to get current product name
		public string GetProductName()
		{
			// The literal default is returned whenever the key or the Product value cannot be
			// read, because every exception is caught.
			string sProductName = "Unity Real Time";
			try
			{
				string sRegKey = this.getRegKey();
				RegistryKey RK = Registry.LocalMachine.OpenSubKey(sRegKey, false);
				sProductName = RK.GetValue("Product").ToString().Trim();
				RK.Close();
				return sProductName;
			}
			catch
			{
				return sProductName;
			}
		}

		//Gets the registry key
		private void getRegistryValue(out string strValue, RegistryKey rk, string strRegValue)
		{
			// Returns the value as a string. When it is missing, shows resources 105 and 106
			// naming the key and value, then ends the process with exit code 0, so callers never
			// receive null.
			string strMessage = string.Empty;

			strValue = (string)rk.GetValue(strRegValue, null);
			if (strValue == null)
			{
				string sRegistry = string.Format("\"{0}\" - \"{1}\"", rk.Name, strRegValue);
				strMessage = string.Format(this.LoadResourceText(106 + this.m_LanguageID), sRegistry);
				strMessage = string.Format("{0}\n{1}", this.LoadResourceText(105 + this.m_LanguageID), strMessage);
				MessageBox.Show(strMessage, this.GetProductName(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				rk.Close();
				this.Dispose();
				this.Close();
				Environment.Exit(0);
			}
		}

		/// <summary>
		/// Returns the full exception text, including the stack trace, for display.
		/// </summary>
		private bool OpenConnection(SqlConnection objConn, out string strError)
		{
			strError = String.Empty;

			try
			{
				objConn.Open();
				return true;
			}
			catch(SqlException err)
			{
				strError = err.ToString();
				return false;
			}
			catch(Exception e)
			{
				strError = e.ToString();
				return false;
			}
		}

		private string GetConfigFile()
		{
			// Builds the config path from the UnityInstallPath registry value; a missing key or
			// empty value returns "", which callers treat as no config.
			string strRegKey = getRegKey();
			RegistryKey rk = Registry.LocalMachine.OpenSubKey(strRegKey , false);
			if (rk == null)
			{
				return "";
			}
			string strUnityInstallPath = rk.GetValue("UnityInstallPath", "").ToString();

			rk.Close();

			if (strUnityInstallPath == null || strUnityInstallPath == "")
			{
				return "";
			}

			// Ensures one separator, so "C:\Dir" and "C:\Dir\" both produce "C:\Dir\" followed by
			// the fixed file name.
			if (!strUnityInstallPath.EndsWith("\\"))
			{
				strUnityInstallPath += "\\";
			}

			return strUnityInstallPath + "UnityRealTime.exe.config";
		}

		/// <summary>
		/// Reloads the config file on every call and scans the children of
		/// configuration/appSettings for an exact, case-sensitive key match; an empty string means
		/// no match.
		/// </summary>
		private string GetConfigValue(string strKey)
		{
			try
			{
				string strDefaultValue = string.Empty;

				XmlDocument objIniFile = new XmlDocument();
				// A null resolver stops the loader from fetching external DTDs or entities.
				objIniFile.XmlResolver = null;
				objIniFile.Load(GetConfigFile());

				XmlNode objSection;
				objSection = objIniFile.SelectSingleNode("configuration/appSettings");

				// Child nodes without attributes, such as XML comments, are skipped by the null
				// check below.
				foreach (XmlNode n in objSection)
				{
					if (n.Attributes != null && n.Attributes["key"].Value == strKey) 
					{
						return n.Attributes["value"].Value;
					}
				}

				return strDefaultValue;
			}
			catch(Exception err)
			{
				throw err;
			}
		}

		/// <summary>
		/// A missing or empty setting both yield the default.
		/// </summary>
		private string GetConfigValueWithDefault(string strKey, string strDefaultValue)
		{
			string strValue = string.Empty;

			strValue = GetConfigValue(strKey);
			if (string.IsNullOrEmpty(strValue))
			{
				return strDefaultValue;
			}
			else
			{
				return strValue;
			}
		}

		/// <summary>
		/// Input must have a positive length that is a multiple of 8, or the result is empty. Each
		/// group of 8 characters produces 5 output bytes, and decoding stops at the first zero
		/// byte.
		/// </summary>
		private string UpcDecrypt(string strCrypt)
		{
			int lengthY = strCrypt.Length;
			
			if (lengthY == 0 || lengthY % 8 != 0)
			{
				return string.Empty;
			}

			int cryptIndex = 0;
			int iIndex = 0;
			int iIndex1;

			byte [] bCrypt = new byte[lengthY];
			for (iIndex1 = 0; iIndex1 < strCrypt.Length; iIndex1++) 
			{
				bCrypt[iIndex1] = Convert.ToByte(strCrypt[iIndex1] & 0xFF);
			}
			
			byte bvalue;
			// Example: 16 input characters give 10 output bytes.
			int bLengthY = (lengthY * 5) / 8;
			byte [] bFinC = new byte[bLengthY];
			byte[] b_mask = {1, 2, 4, 8, 16, 32, 64, 128};
			
			while(cryptIndex < strCrypt.Length)
			{
				for(iIndex1 = 0; iIndex1 < 8; iIndex1++)
				{
					// Only the low byte of each character is used, after the adjustments below.
					bvalue = Convert.ToByte(bCrypt[cryptIndex+iIndex1] - 48);
					if(bvalue > 9) { bvalue -= 7; }
					if(bvalue >= 24) { bvalue--; } 
					if(bvalue >= 18) { bvalue--; }
			        
					bCrypt[cryptIndex+iIndex1] = bvalue;
			        
					for(int i = 0; i < 5; i++)
					{
						// Bit i of the character at group position iIndex1 sets bit iIndex1 of
						// output byte i, so a group's 8 characters together form the 5 bytes.
						if((bCrypt[cryptIndex+iIndex1] & b_mask[i]) != 0) bFinC[iIndex+i] = (byte)(bFinC[iIndex+i] | b_mask[iIndex1]);
					}
				}
				iIndex += 5;
				cryptIndex += 8;
			}

			string message = string.Empty;
			for(iIndex1 = 0; iIndex1 < bLengthY; iIndex1++)
			{
				// A zero byte ends the text, so trailing zero padding is dropped.
				if(bFinC[iIndex1] == 0) break;
				message = message + (Convert.ToChar(bFinC[iIndex1]));
			}

			return message;
		}

        /// <summary>
        /// Returns the Wow6432Node path when PROCESSOR_ARCHITECTURE contains "64", as in "AMD64",
        /// and otherwise the plain SOFTWARE path.
        /// </summary>
        private string getRegKey()
        {
            String QCONC_KEY_32BIT = @"SOFTWARE\PriviNor Laboratories\QC OnCall";
            String QCONC_KEY_64BIT = @"SOFTWARE\Wow6432Node\PriviNor Laboratories\QC OnCall";
            String architecture = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
            if (architecture.Contains("64"))
                return QCONC_KEY_64BIT;
            else
                return QCONC_KEY_32BIT;
        }

    }
}
