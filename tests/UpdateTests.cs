using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace URT2dbServicePack.Tests
{
	/// <summary>
	/// Starts the stand-in SQL Server on a free loopback port with a fresh data folder, and gives the registry a folder of its own.
	/// </summary>
	public class StandIn : IDisposable
	{
		public string m_strFolder = Path.Combine(Path.GetTempPath(), "urt-" + Guid.NewGuid().ToString("N"));
		public int m_iPort;
		private Process m_objServer;

		public StandIn()
		{
			Directory.CreateDirectory(Path.Combine(m_strFolder, "data"));
			// Points Mono's file-based registry into this folder, so the values SetRegistry writes
			// are removed with it in Dispose.
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(m_strFolder, "registry"));
			Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE", "x86");
			TcpListener objListener = new TcpListener(IPAddress.Loopback, 0);
			objListener.Start();
			m_iPort = ((IPEndPoint)objListener.LocalEndpoint).Port;
			objListener.Stop();
			string strStubs = AppDomain.CurrentDomain.BaseDirectory;
			// Walks up from the test output folder to the first one containing stubs; the first
			// SqlServer.dll found under its bin is started with dotnet.
			while (!Directory.Exists(Path.Combine(strStubs, "stubs")))
				strStubs = Path.GetDirectoryName(strStubs.TrimEnd('/'));
			string strServer = Directory.GetFiles(Path.Combine(strStubs, "stubs", "SqlServer", "bin"), "SqlServer.dll", SearchOption.AllDirectories)[0];
			// Two logins: sa with password secret and the db_owner role, and guest with password
			// guest and no role at all.
			m_objServer = Process.Start(new ProcessStartInfo("dotnet", string.Format("\"{0}\" {1} \"{2}\" sa:secret:db_owner guest:guest", strServer, m_iPort, Path.Combine(m_strFolder, "data"))) { UseShellExecute = false });
			// Retries every 200 ms; on the 101st failed connect, about 20 seconds in, the
			// SocketException is rethrown and the fixture fails.
			for (int iTry = 0; ; iTry++)
			{
				try
				{
					new TcpClient("127.0.0.1", m_iPort).Close();
					break;
				}
				catch (SocketException)
				{
					if (iTry == 100)
						throw;
					System.Threading.Thread.Sleep(200);
				}
			}
		}

		public void Dispose()
		{
			m_objServer.Kill();
			Directory.Delete(m_strFolder, true);
		}
	}

	public class UpdateTests : IClassFixture<StandIn>
	{
		private const string SUCCESS = "Test Product: The database was updated successfully.";
		private const string NOT_UPDATED = "\nThe database was not updated.";
		/// <summary>
		/// Static, so names keep counting up across tests and across NewDatabase calls within one
		/// test: URT1, URT2 and so on.
		/// </summary>
		private static int s_iDatabase;
		private StandIn m_objStandIn;
		private string m_strDatabase;
		private string m_strTitle;
		private int m_iLogins;
		private string m_strLoginPassword = "secret";

		public UpdateTests(StandIn objStandIn)
		{
			m_objStandIn = objStandIn;
			NewDatabase();
			SetRegistry("EN", "");
		}

		// A database at 2.4.1.000, and an install folder with the program's scripts as the working folder.
		private void NewDatabase()
		{
			m_strDatabase = "URT" + ++s_iDatabase;
			File.WriteAllBytes(Path.Combine(m_objStandIn.m_strFolder, "data", m_strDatabase + ".db"), new byte[0]);
			Query("CREATE TABLE Misc (Name NVARCHAR(50), Description NVARCHAR(255)); INSERT INTO Misc (Name, Description) VALUES ('Version', '2.4.1.000')");
			string strInstall = Directory.CreateDirectory(Path.Combine(m_objStandIn.m_strFolder, m_strDatabase)).FullName;
			foreach (string strFile in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.sql"))
				File.Copy(strFile, Path.Combine(strInstall, Path.GetFileName(strFile)));
			// Tests that delete or rewrite a .sql file by bare name therefore change only this
			// database's copy.
			Environment.CurrentDirectory = strInstall;
		}

		private static void SetRegistry(string strLanguageID, string strInstallPath)
		{
			RegistryKey objKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\PriviNor Laboratories\QC OnCall");
			objKey.SetValue("LanguageID", strLanguageID);
			objKey.SetValue("Product", "Test Product");
			objKey.SetValue("UnityInstallPath", strInstallPath);
			objKey.Close();
		}

		/// <summary>
		/// Returns the first column of the first row as text, or an empty string when no row comes
		/// back, over a new unpooled sa session each call.
		/// </summary>
		private string Query(string strSql)
		{
			using (SqlConnection objConn = new SqlConnection(string.Format("server=127.0.0.1,{0};database={1};User ID=sa;Password=secret;Pooling=false", m_objStandIn.m_iPort, m_strDatabase)))
			{
				objConn.Open();
				return Convert.ToString(new SqlCommand(strSql, objConn).ExecuteScalar());
			}
		}

		// Starts the program as Main does, logs in as sa in each login dialog it opens (or cancels it when m_strLoginPassword is null), and returns its message boxes as "caption: text".
		private List<string> Run(params string[] arrArgs)
		{
			List<string> arrMessages = new List<string>();
			URTdbUpdate objUpdate = new URTdbUpdate(new ArrayList(arrArgs));
			// A Windows Forms timer ticks on the UI thread inside Application.Run, so it can reach
			// the modal dialogs the program opens.
			Timer objTimer = new Timer();
			objTimer.Interval = 50;
			objTimer.Tick += delegate
			{
				m_strTitle = objUpdate.Text;
				// ToArray copies the list first, because closing a form would change
				// Application.OpenForms while it is being enumerated.
				foreach (Form objForm in Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToArray())
				{
					if (objForm is frmLogin)
					{
						m_iLogins++;
						// Controls are found by their designer Name; the authentication choice
						// stays on its default, SQL Server authentication.
						objForm.Controls["txtUserName"].Text = "sa";
						objForm.Controls["txtPassword"].Text = m_strLoginPassword;
						((Button)objForm.Controls[m_strLoginPassword == null ? "btnCancel" : "btnOK"]).PerformClick();
					}
					else if (objForm != objUpdate)
					{
						// Any other visible form is taken for a message box: its caption and its
						// private msgbox_text field, read by reflection, become one "caption:
						// text" entry.
						arrMessages.Add(objForm.Text + ": " + objForm.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(objForm));
						objForm.Close();
					}
				}
			};
			objTimer.Start();
			Application.Run(objUpdate);
			objTimer.Dispose();
			return arrMessages;
		}

		/// <summary>
		/// Command-line arguments: server as host,port, database, user, password, and a fifth value
		/// given as x.
		/// </summary>
		private string[] Connection(string strUser, string strPassword)
		{
			return new string[] { "127.0.0.1," + m_objStandIn.m_iPort, m_strDatabase, strUser, strPassword, "x" };
		}

		[Fact]
		public void UpdatesFromTheCommandLine()
		{
			Assert.Equal(new[] { SUCCESS }, Run(Connection("sa", "secret")));
			Assert.Equal(0, m_iLogins);
			Assert.Equal("2.4.3.002", Query("SELECT Description FROM Misc WHERE Name = 'Version'"));
		}

		[Fact]
		public void EndsWithoutUpdateWhenUpToDateUnknownOrAScriptIsMissing()
		{
			Query("UPDATE Misc SET Description = '2.4.3.002' WHERE Name = 'Version'");
			Assert.Equal(new[] { "Test Product: The database is already up to date." + NOT_UPDATED }, Run(Connection("sa", "secret")));

			NewDatabase();
			Query("DELETE FROM Misc WHERE Name = 'Version'");
			Assert.Equal(new[] { "Test Product: The database version is missing or not supported." + NOT_UPDATED }, Run(Connection("sa", "secret")));

			NewDatabase();
			File.Delete("URT2dbUpdateSP243002.sql");
			Assert.Equal(new[] { "Test Product: URT2dbUpdateSP243002.sql was not found." + NOT_UPDATED }, Run(Connection("sa", "secret")));
		}

		[Fact]
		public void UpdatesFromTheProductConfigFile()
		{
			string strInstallPath = Path.Combine(m_objStandIn.m_strFolder, "install");
			Directory.CreateDirectory(strInstallPath);
			// Pwd holds "secret" encoded as the product's installer stores it.
			File.WriteAllText(Path.Combine(strInstallPath, "UnityRealTime.exe.config"), string.Format("<configuration><appSettings><add key=\"Server\" value=\"127.0.0.1,{0}\" /><add key=\"Database\" value=\"{1}\" /><add key=\"Uid\" value=\"sa\" /><add key=\"Pwd\" value=\"PDJ09XX000101110\" /></appSettings></configuration>", m_objStandIn.m_iPort, m_strDatabase));
			SetRegistry("EN", strInstallPath);
			// With no arguments the connection comes from the config file in the registry's
			// UnityInstallPath.
			Assert.Equal(new[] { SUCCESS }, Run());
			Assert.Equal(0, m_iLogins);
			Assert.Equal("2.4.3.002", Query("SELECT Description FROM Misc WHERE Name = 'Version'"));
		}

		[Fact]
		public void WrongPasswordOpensTheLoginDialog()
		{
			// The wrong command-line password opens one dialog, where the timer logs in as sa with
			// secret and the update goes on.
			Assert.Equal(new[] { SUCCESS }, Run(Connection("sa", "wrong")));
			Assert.Equal(1, m_iLogins);
			Assert.Equal("2.4.3.002", Query("SELECT Description FROM Misc WHERE Name = 'Version'"));

			// A wrong password typed in the dialog, or the dialog cancelled, is told once and leaves the database as it was.
			NewDatabase();
			m_strLoginPassword = "wrong";
			string strMessage = Run(Connection("sa", "wrong")).Single();
			Assert.Contains("Login failed", strMessage);
			Assert.EndsWith(NOT_UPDATED, strMessage);
			m_strLoginPassword = null;
			// A null password makes the timer click Cancel instead of OK.
			Assert.EndsWith(NOT_UPDATED, Run(Connection("sa", "wrong")).Single());
			// Both failed runs used this one database, which still holds the constructor's
			// 2.4.1.000.
			Assert.Equal("2.4.1.000", Query("SELECT Description FROM Misc WHERE Name = 'Version'"));
		}

		[Fact]
		public void LoginOutsideDbOwnerIsToldThenAskedToLogIn()
		{
			Assert.Equal(new[] { "Test Product: The user 'guest' is not a member of the db_owner role.\nPlease log in as the database owner.", SUCCESS }, Run(Connection("guest", "guest")));
			Assert.Equal(1, m_iLogins);
			Assert.Equal("2.4.3.002", Query("SELECT Description FROM Misc WHERE Name = 'Version'"));
		}

		[Fact]
		public void RussianDataIsLocalizedOnce()
		{
			SetRegistry("RU", "");
			Assert.Equal(new[] { SUCCESS }, Run(Connection("sa", "secret")));
			Assert.Equal("RU", Query("SELECT Description FROM Misc WHERE Name = 'LanguageUpdate'"));
			// Resetting the version makes the scripts run again; the count of 1 then shows the
			// LanguageUpdate row was not added twice.
			Query("UPDATE Misc SET Description = '2.4.1.000' WHERE Name = 'Version'");
			Assert.Equal(new[] { SUCCESS }, Run(Connection("sa", "secret")));
			Assert.Equal("1", Query("SELECT COUNT(*) FROM Misc WHERE Name = 'LanguageUpdate'"));
		}

		[Fact]
		public void ShowsTheRegistryLanguageAndProduct()
		{
			SetRegistry("DE", "");
			Assert.Equal(new[] { "Test Product: Die Datenbank wurde erfolgreich aktualisiert." }, Run(Connection("sa", "secret")));
			Assert.Equal("Test Product - Service Pack 4", m_strTitle);
		}

		[Fact]
		public void DatabaseAtTheBaselineGetsTheSecondScriptAlone()
		{
			Query("UPDATE Misc SET Description = '2.4.2.000' WHERE Name = 'Version'");
			// A baseline script that would leave a Baseline row; the count of 0 below shows it was
			// not run for a database already at 2.4.2.000.
			File.WriteAllText("URT2dbUpdateSPBaseline.sql", "INSERT INTO Misc (Name, Description) VALUES ('Baseline', 'ran')\r\nGO\r\n");
			Assert.Equal(new[] { SUCCESS }, Run(Connection("sa", "secret")));
			Assert.Equal("0", Query("SELECT COUNT(*) FROM Misc WHERE Name = 'Baseline'"));
			Assert.Equal("2.4.3.002", Query("SELECT Description FROM Misc WHERE Name = 'Version'"));
		}

		[Fact]
		public void FailingBatchRollsBackItsWholeScript()
		{
			// Replaces the last script with one batch that sets the version and a second that
			// fails on a missing table.
			File.WriteAllText("URT2dbUpdateSP243002.sql", "UPDATE Misc SET Description = '2.4.3.002' WHERE Name = 'Version'\r\nGO\r\nSELECT * FROM NoSuchTable\r\nGO\r\n");
			string strMessage = Run(Connection("sa", "secret")).Single();
			Assert.Contains("no such table: NoSuchTable", strMessage);
			Assert.EndsWith(NOT_UPDATED, strMessage);
			Assert.Equal("2.4.2.000", Query("SELECT Description FROM Misc WHERE Name = 'Version'"));
		}
	}
}
