// Stand-in for SQL Server, which can't be had on these machines. It listens on 127.0.0.1 and speaks the part of
// TDS 7.4 that System.Data.SqlClient uses (PRELOGIN without TLS, LOGIN7, SQL batches, transaction manager requests),
// and keeps each database in SQLite as NAME.db in the data folder. T-SQL that SQLite lacks and that the update
// program sends is carried out here: IS_MEMBER, ALTER DATABASE ... SET, the compatibility-level batch,
// IF EXISTS (query) statement, DBCC SHRINKDATABASE.
// Usage: SqlServer PORT DATAFOLDER LOGIN:PASSWORD[:ROLE...] ...
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

class SqlServer
{
	public static string m_strDataFolder;
	public static Dictionary<string, string[]> m_dictLogins = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

	static void Main(string[] args)
	{
		m_strDataFolder = args[1];
		for (int iIndex = 2; iIndex < args.Length; iIndex++)
		{
			string[] arrLogin = args[iIndex].Split(':');
			m_dictLogins[arrLogin[0]] = arrLogin;
		}
		TcpListener objListener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
		objListener.Start();
		Console.WriteLine("SqlServer stand-in listening on 127.0.0.1," + args[0]);
		while (true)
		{
			TcpClient objClient = objListener.AcceptTcpClient();
			new Thread(() => new Session(objClient.GetStream()).Run()) { IsBackground = true }.Start();
		}
	}
}

class Session
{
	private const RegexOptions IGNORE = RegexOptions.IgnoreCase | RegexOptions.Singleline;
	private Stream m_objStream;
	private MemoryStream m_objOut = new MemoryStream();
	private int m_iPacketSize = 4096;
	private SqliteConnection m_objDb;
	private string[] m_arrLogin;
	private long m_lTransaction;

	public Session(Stream objStream)
	{
		m_objStream = objStream;
	}

	public void Run()
	{
		try
		{
			byte bType;
			byte[] bMessage;
			while ((bMessage = ReadMessage(out bType)) != null)
			{
				bool bOpen = true;
				if (bType == 0x12)
					PreLogin();
				else if (bType == 0x10)
					bOpen = Login(bMessage);
				else if (bType == 0x01)
					Batch(Encoding.Unicode.GetString(bMessage, BitConverter.ToInt32(bMessage, 0), bMessage.Length - BitConverter.ToInt32(bMessage, 0)));
				else if (bType == 0x0E)
					Transaction(BitConverter.ToUInt16(bMessage, BitConverter.ToInt32(bMessage, 0)));
				else if (bType == 0x06)
					Done(0x20, 0);
				Flush();
				if (!bOpen)
					break;
				if (bType == 0x10)
					m_iPacketSize = BitConverter.ToInt32(bMessage, 8);
			}
		}
		catch (Exception e)
		{
			// A closed connection ends the session quietly; anything else ends it with a line in the log.
			if (!(e is IOException))
				Console.WriteLine("session ended: " + e.Message);
		}
		finally
		{
			if (m_objDb != null)
				m_objDb.Dispose();
			m_objStream.Dispose();
		}
	}

	private byte[] ReadMessage(out byte bType)
	{
		MemoryStream objMessage = new MemoryStream();
		byte[] bHeader = new byte[8];
		do
		{
			if (!ReadFull(bHeader))
			{
				bType = 0;
				return null;
			}
			byte[] bData = new byte[(bHeader[2] << 8 | bHeader[3]) - 8];
			if (!ReadFull(bData))
			{
				bType = 0;
				return null;
			}
			objMessage.Write(bData, 0, bData.Length);
		} while ((bHeader[1] & 1) == 0);
		bType = bHeader[0];
		return objMessage.ToArray();
	}

	private bool ReadFull(byte[] bBuffer)
	{
		for (int iRead = 0, iCount; iRead < bBuffer.Length; iRead += iCount)
			if ((iCount = m_objStream.Read(bBuffer, iRead, bBuffer.Length - iRead)) == 0)
				return false;
		return true;
	}

	// Sends what the tokens wrote as reply packets no larger than the packet size.
	private void Flush()
	{
		byte[] bData = m_objOut.ToArray();
		m_objOut.SetLength(0);
		int iChunk = m_iPacketSize - 8;
		byte bPacketID = 1;
		int iOffset = 0;
		do
		{
			int iCount = Math.Min(iChunk, bData.Length - iOffset);
			int iStatus = iOffset + iCount >= bData.Length ? 1 : 0;
			m_objStream.Write(new byte[] { 4, (byte)iStatus, (byte)((iCount + 8) >> 8), (byte)(iCount + 8), 0, 0, bPacketID++, 0 }, 0, 8);
			m_objStream.Write(bData, iOffset, iCount);
			iOffset += iCount;
		} while (iOffset < bData.Length);
	}

	private void PreLogin()
	{
		// VERSION, ENCRYPTION (2: not supported, so no TLS), INSTOPT, then their data.
		byte[] bReply = { 0, 0, 16, 0, 6, 1, 0, 22, 0, 1, 2, 0, 23, 0, 1, 0xFF, 11, 0, 0, 0, 0, 0, 2, 0 };
		m_objOut.Write(bReply, 0, bReply.Length);
	}

	private bool Login(byte[] bLogin)
	{
		string strUser = Field(bLogin, 40, false);
		string strPassword = Field(bLogin, 44, true);
		string strDatabase = Field(bLogin, 68, false);
		string strFile = Path.Combine(SqlServer.m_strDataFolder, strDatabase + ".db");
		if (!SqlServer.m_dictLogins.TryGetValue(strUser, out m_arrLogin) || m_arrLogin[1] != strPassword)
		{
			Error(18456, 14, string.Format("Login failed for user '{0}'.", strUser));
			return false;
		}
		if (!File.Exists(strFile))
		{
			Error(4060, 11, string.Format("Cannot open database \"{0}\" requested by the login. The login failed.", strDatabase));
			return false;
		}
		m_objDb = new SqliteConnection("Data Source=" + strFile + ";Pooling=False");
		m_objDb.Open();
		EnvChange(1, strDatabase, "master");
		Token(0xAD, () => { Byte(1); Byte(0x74); Byte(0); Byte(0); Byte(4); BVarChar("SqlServer stand-in"); Byte(11); Byte(0); Byte(0); Byte(0); });
		EnvChange(4, BitConverter.ToInt32(bLogin, 8).ToString(), "4096");
		Done(0, 0);
		return true;
	}

	// A LOGIN7 string: offset and length in characters; the password's bytes come with their halves swapped, then XOR 0xA5.
	private static string Field(byte[] bLogin, int iPosition, bool bPassword)
	{
		byte[] bText = new byte[BitConverter.ToUInt16(bLogin, iPosition + 2) * 2];
		Array.Copy(bLogin, BitConverter.ToUInt16(bLogin, iPosition), bText, 0, bText.Length);
		for (int iIndex = 0; bPassword && iIndex < bText.Length; iIndex++)
		{
			int iValue = bText[iIndex] ^ 0xA5;
			bText[iIndex] = (byte)((iValue >> 4) | (iValue << 4));
		}
		return Encoding.Unicode.GetString(bText);
	}

	private void Transaction(int iRequest)
	{
		string[] arrSql = { "BEGIN", null, "COMMIT", "ROLLBACK" };
		try
		{
			Execute(arrSql[iRequest - 5]);
		}
		catch (SqliteException e)
		{
			if (iRequest != 8)
			{
				Error(50000, 16, e.Message);
				return;
			}
		}
		if (iRequest == 5)
			m_lTransaction++;
		// BEGIN sends the new descriptor; COMMIT and ROLLBACK send it as the old one.
		Token(0xE3, () => { Byte(iRequest + 3); if (iRequest != 5) Byte(0); Byte(8); Long(m_lTransaction); if (iRequest == 5) Byte(0); });
		Done(0, 0);
	}

	private void Batch(string strSql)
	{
		try
		{
			long lCount = Execute(strSql.Trim());
			Done(lCount >= 0 ? 0x10 : 0, Math.Max(lCount, 0));
		}
		catch (SqliteException e)
		{
			// Every SQLite failure goes out as error number 50000, class 16, whatever its kind,
			// where SQL Server sends its own number for each error.
			Error(50000, 16, e.Message);
		}
	}

	// Runs one statement text; returns the rows it changed, or -1.
	private long Execute(string strSql)
	{
		Match objMatch;
		// Both forms are only written to the console and answered as done; the database keeps its
		// settings, where SQL Server would change its options or compatibility level.
		if (Regex.IsMatch(strSql, @"^(ALTER\s+DATABASE\s.+\sSET\s|DECLARE\s+@CompLevel\b)", IGNORE))
		{
			Console.WriteLine("accepted: " + strSql);
			return -1;
		}
		// Any arguments after DBCC SHRINKDATABASE are dropped and the whole text becomes SQLite's
		// VACUUM, so a target percentage or option given with it has no effect.
		if (Regex.IsMatch(strSql, @"^DBCC\s+SHRINKDATABASE\b", IGNORE))
			strSql = "VACUUM";
		else if ((objMatch = Regex.Match(strSql, @"^IF\s+EXISTS\s*\(", IGNORE)).Success)
		{
			int iDepth = 1, iEnd = objMatch.Length;
			bool bQuoted = false;
			for (; iDepth > 0; iEnd++)
			{
				if (strSql[iEnd] == '\'')
					bQuoted = !bQuoted;
				else if (!bQuoted)
					iDepth += strSql[iEnd] == '(' ? 1 : strSql[iEnd] == ')' ? -1 : 0;
			}
			using (SqliteCommand objCmd = new SqliteCommand(strSql.Substring(objMatch.Length, iEnd - 1 - objMatch.Length), m_objDb))
			using (SqliteDataReader objReader = objCmd.ExecuteReader())
				if (!objReader.Read())
					return -1;
			return Execute(strSql.Substring(iEnd).Trim());
		}
		strSql = Regex.Replace(strSql, @"IS_MEMBER\s*\(\s*'([^']*)'\s*\)", m => m_arrLogin.Skip(2).Contains(m.Groups[1].Value, StringComparer.OrdinalIgnoreCase) ? "1" : "0", IGNORE);
		using (SqliteCommand objCmd = new SqliteCommand(strSql, m_objDb))
		using (SqliteDataReader objReader = objCmd.ExecuteReader())
		{
			do
			{
				if (objReader.FieldCount > 0)
					ResultSet(objReader);
			} while (objReader.NextResult());
			return objReader.RecordsAffected;
		}
	}

	// A column whose values are all whole numbers goes out as INT, any other as NVARCHAR; NULL as NULL.
	private void ResultSet(SqliteDataReader objReader)
	{
		List<object[]> arrRows = new List<object[]>();
		while (objReader.Read())
		{
			object[] arrRow = new object[objReader.FieldCount];
			objReader.GetValues(arrRow);
			arrRows.Add(arrRow);
		}
		bool[] bInt = new bool[objReader.FieldCount];
		Byte(0x81);
		Short(bInt.Length);
		for (int iColumn = 0; iColumn < bInt.Length; iColumn++)
		{
			bInt[iColumn] = arrRows.Any(r => r[iColumn] is long) && arrRows.All(r => r[iColumn] is long || r[iColumn] is DBNull);
			Int(0);
			Short(1);
			if (bInt[iColumn])
			{
				Byte(0x26);
				Byte(4);
			}
			else
			{
				Byte(0xE7);
				Short(8000);
				Bytes(new byte[] { 9, 4, 0xD0, 0, 0x34 });
			}
			BVarChar(objReader.GetName(iColumn));
		}
		foreach (object[] arrRow in arrRows)
		{
			Byte(0xD1);
			for (int iColumn = 0; iColumn < bInt.Length; iColumn++)
			{
				if (arrRow[iColumn] is DBNull && bInt[iColumn])
					Byte(0);
				else if (arrRow[iColumn] is DBNull)
					Short(0xFFFF);
				else if (bInt[iColumn])
				{
					Byte(4);
					Int((long)arrRow[iColumn]);
				}
				else
				{
					string strValue = Convert.ToString(arrRow[iColumn], CultureInfo.InvariantCulture);
					Short(strValue.Length * 2);
					Bytes(Encoding.Unicode.GetBytes(strValue));
				}
			}
		}
		Done(0x11, arrRows.Count);
	}

	private void Error(int iNumber, int iClass, string strMessage)
	{
		// The line number sent is always 1, whichever line of the batch failed.
		Token(0xAA, () => { Int(iNumber); Byte(1); Byte(iClass); Short(strMessage.Length); Bytes(Encoding.Unicode.GetBytes(strMessage)); BVarChar("SqlServer"); BVarChar(""); Int(1); });
		Done(2, 0);
	}

	private void EnvChange(int iType, string strNew, string strOld)
	{
		Token(0xE3, () => { Byte(iType); BVarChar(strNew); BVarChar(strOld); });
	}

	private void Done(int iStatus, long lCount)
	{
		Byte(0xFD);
		Short(iStatus);
		Short(0);
		Long(lCount);
	}

	// A token with a two-byte length before its data.
	private void Token(int iToken, Action write)
	{
		Byte(iToken);
		long lStart = m_objOut.Position;
		Short(0);
		write();
		long lEnd = m_objOut.Position;
		m_objOut.Position = lStart;
		Short((int)(lEnd - lStart - 2));
		m_objOut.Position = lEnd;
	}

	private void Byte(int iValue) { m_objOut.WriteByte((byte)iValue); }
	private void Short(int iValue) { Byte(iValue); Byte(iValue >> 8); }
	private void Int(long lValue) { Short((int)lValue); Short((int)(lValue >> 16)); }
	private void Long(long lValue) { Int(lValue); Int(lValue >> 32); }
	private void Bytes(byte[] bValue) { m_objOut.Write(bValue, 0, bValue.Length); }
	private void BVarChar(string strValue) { Byte(strValue.Length); Bytes(Encoding.Unicode.GetBytes(strValue)); }
}
