/*
 * Wraps one SQLite connection to the file named by BaseName. OpenBase must be called after
 * BaseName is set and before any other method, because it opens the connection and creates the
 * commands and the TTree adapter the others use. CreateTables rebuilds the data and tree tables.
 * AddObject and AddLink insert rows through one shared command, counting each insert in nRec.
 */
using System;
using System.Data;
using System.Data.SQLite;
using WelviDex.TreeLogic;

namespace WelviDex.UTDataBase
{
	public class SLClassBase
	{
		public SQLiteConnection	SQLiteConn;
		SQLiteCommand SQComm;
		public int	nRec;
		SQLiteCommand			InsComm;
		SQLiteDataAdapter		TTreeTA;
		DataTable			TTree;
		public string			BaseName;

		public SLClassBase()
		{
			SQLiteConn = new SQLiteConnection();
		}

		public void OpenBase()
		{
			SQLiteConn.ConnectionString = @"Data Source = "+BaseName + "; Version = 3;";
			SQLiteConn.Open();
			SQComm = new SQLiteCommand(SQLiteConn);
			InsComm = new SQLiteCommand(SQLiteConn);
			TTreeTA = new SQLiteDataAdapter("SELECT * FROM TTree", SQLiteConn);
			TTree = new DataTable();
		}

		public void		LoadData()
		{
			// Clearing before Fill replaces the cached tree rows instead of appending to them.
			TTree.Clear();
			TTreeTA.Fill(TTree);
		}

		public void ReadTree()
		{

		}

		/// <summary>
		/// Each table is dropped first, so any existing rows in Data, DData, DataText and TTree are
		/// lost.
		/// </summary>
		public void CreateTables()
		{
			//Создаем таблицу данных
			DropTable("Data");
			SQLiteCommand CCommand = new SQLiteCommand(SQLiteConn);
			CCommand.CommandText = "CREATE TABLE [Data] (DataID INT, ItemID INT, Time DATE, LocalTime DATE, Value SINGLE, " +
				"CONSTRAINT PrimaryKey PRIMARY KEY (DataID));";
			CCommand.ExecuteNonQuery();
			DropTable("DData");
			CCommand.CommandText = "CREATE TABLE [DData] (DataID INT, ItemID INT, Time DATE, LocalTime DATE, Value DATE, " +
				"CONSTRAINT PrimaryKey PRIMARY KEY (DataID));";
			CCommand.ExecuteNonQuery();
			DropTable("DataText");
			CCommand.CommandText = "CREATE TABLE [DataText] (DataID INT, ItemID INT, Time DATE, LocalTime DATE, Value TEXT(150), " +
				"CONSTRAINT PrimaryKey PRIMARY KEY (DataID));";
			CCommand.ExecuteNonQuery();
			DropTable("TTree");
			CCommand.CommandText = "CREATE TABLE [TTree] (ElemCode INT, ElemName TEXT(50), ElemType INT, ReqType INT, ParentCode INT, " +
				"NodesCount INT, ArhType INT, " +
				"CONSTRAINT PrimaryKey PRIMARY KEY (ElemCode));";
			CCommand.ExecuteNonQuery();

		}

		public void DropTable(string pTableName)
		{
			DataTable Schema;

			Schema = SQLiteConn.GetSchema("Tables");
			for(int i = 0; i < Schema.Rows.Count; i++)
			{
				// Compares against the schema's TABLE_NAME with case-sensitive string equality, so
				// DROP runs only on an exact name match.
				if((string)Schema.Rows[i]["TABLE_NAME"] == pTableName)
				{
					SQLiteCommand DropComm = new SQLiteCommand("DROP TABLE [" + pTableName + "];", SQLiteConn);
					DropComm.ExecuteNonQuery();
				}
			}

		}

		public void AddObject(int ECode, string EName, int EType)
		{
			InsComm.CommandText = "INSERT INTO TTree (ElemCode, ElemName, ElemType)" +
				"VALUES (@ECode, @EName, @EType)";
			// InsComm is shared with AddLink, so its parameters are cleared before each use. A
			// null name is stored as an empty string.
			InsComm.Parameters.Clear();
			InsComm.Parameters.AddWithValue("@ECode", ECode);
			InsComm.Parameters.AddWithValue("@EName", EName ?? "");
			InsComm.Parameters.AddWithValue("@EType", EType);
			InsComm.ExecuteNonQuery();
			nRec++;
		}

		public void AddLink(int pMainCode, int pSubCode)
		{
			InsComm.CommandText = "INSERT INTO refLink (MainCode, SubCode)" +
				"VALUES (" + pMainCode.ToString() + ", " + pSubCode.ToString() + ")";
			InsComm.Parameters.Clear();
			InsComm.ExecuteNonQuery();
			nRec++;
		}

		public void UpdateObject()
		{

		}
		public void UpdateLink()
		{

		}

	}
}
