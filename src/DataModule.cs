/*
 * Keeps in-memory copies of the item, property and journal tables, and buffers new readings before
 * writing them to SQLite through the given dbFacade. LoadData must run first: it loads the
 * reference tables, replaces the write buffers with empty tables that carry the real column
 * layout, and seeds the DataID and MaxID counters from the database. Callers then add values with
 * AddValue, AddTextValue or AddDateValue and record each item's latest times with EndAdd. Finally
 * they call EndSave, which inserts the buffered rows in one transaction and then writes TItems
 * changes back through SaveTable.
 */
using System;
using System.Data;
using System.Data.SQLite;
using DatabaseLib;
using WelviDex.TreeLogic;

namespace WelviDex
{
	/// <summary>
	/// Содержит все таблицы на Data, все запросы, поиск по таблицам и вообще все что работает с данными
	/// </summary>
	public class DataModule
	{
		public DataTable	DData;
		public DataTable	Data;
		public DataTable	DataText;
		public DataTable	TItems;
		public DataTable	DataWr;
		public DataTable	DDataWr;
		public DataTable	DataTextWr;
		public DataTable	TObjectProp;
		public DataTable	refProperty;
		public DataTable	refPropertyType;
		public DataTable	refPriborConn;
		public DataTable	TPriborRasp;
		public DataTable	TJournal;
		public SQLiteCommand	SelData;
		public SQLiteCommand	SelDataLocalTime;
		public SQLiteCommand	InsData;
		public dbFacade		CBase;
		public int				DataID;
		public int				SaveData;
		public int				MaxID = 2;

		public DataModule (dbFacade pBase)
		{
			CBase = pBase;
			// This command uses named parameters. The local-time variant below uses positional ?
			// placeholders, so its parameters bind in the order they are added.
			SelData = new SQLiteCommand("SELECT * FROM Data WHERE ItemID = @pItemID and Time >= @pTime1 and Time < @pTime2");
			SelData.Parameters.Add("pItemID", DbType.Int32);
			SelData.Parameters.Add("pTime1", DbType.DateTime);
			SelData.Parameters.Add("pTime2", DbType.DateTime);

			SelDataLocalTime = new SQLiteCommand("SELECT * FROM Data WHERE ItemID = ? and LocalTime >= ? and LocalTime < ?");
			SelDataLocalTime.Parameters.Add("pItemID", DbType.Int32);
			SelDataLocalTime.Parameters.Add("pTime1", DbType.DateTime);
			SelDataLocalTime.Parameters.Add("pTime2", DbType.DateTime);

			// These write buffers have no columns yet; LoadData replaces them with empty tables
			// that carry the schema.
			DataWr = new DataTable();
			DataWr.TableName = "Data";
			DataTextWr = new DataTable();
			DataTextWr.TableName = "DataText";
			DDataWr = new DataTable();
			DDataWr.TableName = "DData";

			InsData = new SQLiteCommand("INSERT");
			InsData.Parameters.Add("DdataID", DbType.Int32);
			TObjectProp = new DataTable();
			TItems = new DataTable();
			TPriborRasp = new DataTable();
		}

		public void ProcIns(SQLiteCommand pCommand, params object[] pParam)
		{
		}

		public void AddValue(int ID, int ItemID, DateTime PTime, DateTime pLocTime, int pQuality, double? pValue)
		{
			DataRow Row = DataWr.NewRow();
			// DataID is one counter shared by the three buffers, so IDs stay unique across Data,
			// DataText and DData. With DataID 10, this row gets 11 and DataID becomes 11. A null
			// value is stored as DBNull.
			Row["DataID"] = DataID + 1;
			Row["ItemID"] = ItemID;
			Row["Time"] = PTime;
			Row["LocalTime"] = pLocTime;
			Row["Quality"] = pQuality;
			Row["Value"] =  (object)pValue ?? DBNull.Value;
			DataID++;
			DataWr.Rows.Add(Row);
			// Tells EndSave that there is buffered data to write.
			SaveData = 1;
		}

		public void AddTextValue(int ID, int ItemID, DateTime PTime, DateTime pLocTime, int pQuality, string pValue)
		{
			DataRow Row = DataTextWr.NewRow();
			Row["DataID"] = DataID + 1;
			Row["ItemID"] = ItemID;
			Row["Time"] = PTime;
			Row["LocalTime"] = pLocTime;
			Row["Quality"] = pQuality;
			Row["Value"] =  pValue;
			DataID++;
			DataTextWr.Rows.Add(Row);
			SaveData = 1;
		}

		public void AddDateValue(int ID, int ItemID, DateTime PTime, DateTime pLocTime, int pQuality, DateTime pValue)
		{
			DataRow Row = DDataWr.NewRow();
			Row["DataID"] = DataID + 1;
			Row["ItemID"] = ItemID;
			Row["Time"] = PTime;
			Row["LocalTime"] = pLocTime;
			Row["Quality"] = pQuality;
			Row["Value"] =  pValue;
			DataID++;
			DDataWr.Rows.Add(Row);
			SaveData = 1;
		}

		/*
		 Этот метод делает запись пакета данных в таблицу
		 В конце записи обновляет параметры соответствующих элементов в таблице TItems
		 */
		public void EndSave()
		{
			// Each buffer is cleared only after its inserts, so rows written in this pass are not
			// sent again. All three buffers are written inside one transaction. The TItems save
			// below runs in its own transaction, even when nothing was buffered.
			if(SaveData == 1)
			{
				CBase.BeginTransaction();
				InsTable("Data", DataWr, InsData);
				DataWr.Rows.Clear();
				InsTable("DataText", DataTextWr, InsData);
				DataTextWr.Rows.Clear();
				InsTable("DData", DDataWr, InsData);
				DDataWr.Rows.Clear();
				SaveData = 0;
				CBase.CommitTransaction();
			}
			SaveTable("Items",TItems);
		}

		public void EndAdd(int ID, int ItemID, DateTime PTime, DateTime pLocTime)
		{
			// DateTime.MinValue means no time is known, and in that case the item row is left
			// alone. Find looks up by TItems' primary key, so the table must have one. The edits
			// mark the row as changed, so the next SaveTable writes it.
			if(PTime != DateTime.MinValue)
			{
				DataRowCollection TempRows = TItems.Rows;

				DataRow Row = TempRows.Find(ItemID);
				if(Row != null)
				{
					Row["LastTime"] = PTime;
					Row["LastLocalTime"] = pLocTime;
				}
			}
		}

		private void InsTable(string TableName, DataTable pTable, SQLiteCommand pCommand)
		{
			int i,j;
			System.ComponentModel.TypeConverter conv = new System.ComponentModel.TypeConverter();
			ParametersCollection PC = new ParametersCollection();
			for(i = 0; i < pTable.Rows.Count; i++)
			{
				// Only rows still in the Added state are sent: one insert per row, with one
				// parameter per column, typed by ctConvert.
				if(pTable.Rows[i].RowState == DataRowState.Added)
				{
					PC.Clear();
					for(j = 0; j < pTable.Columns.Count; j++)
					{
						Parameter p = new Parameter();
						p.ColumnName = pTable.Columns[j].ColumnName;
						p.DbType = ctConvert(pTable.Columns[j].DataType);
						p.Value = pTable.Rows[i][j];
						PC.Add(p) ;
					}
					CBase.Insert(TableName, PC);
				}
			}
		}

		private void UpdTable(string TableName, DataTable pTable)
		{
			int i,j;
			System.ComponentModel.TypeConverter conv = new System.ComponentModel.TypeConverter();
			ParametersCollection PC = new ParametersCollection();
			ParametersCollection PC1 = new ParametersCollection();
			for(i = 0; i < pTable.Rows.Count; i++)
			{
				if(pTable.Rows[i].RowState == DataRowState.Modified)
				{
					PC.Clear();
					for(j = 0; j < pTable.Columns.Count; j++)
					{
						Parameter p = new Parameter();
						p.ColumnName = pTable.Columns[j].ColumnName;
						p.DbType = ctConvert(pTable.Columns[j].DataType);
						p.Value = pTable.Rows[i][j];
						PC.Add(p) ;
					}
					for(j = 0; j < pTable.PrimaryKey.Length; j++)
					{
						Parameter p = new Parameter();
						p.ColumnName = pTable.Columns[j].ColumnName;
						p.DbType = ctConvert(pTable.Columns[j].DataType);
						p.Value = pTable.Rows[i][j];
						PC.Add(p) ;
					}
					CBase.Update(TableName, PC, PC1, "AND");
				}
			}
		}
		/*
		 * Метод обновляет исходные данные в таблице.
		 * поиск идет по первичному ключу
		 */
		public void SaveTable(string TableName, DataTable pTable)
		{
			CBase.BeginTransaction();
			int i,j;
			System.ComponentModel.TypeConverter conv = new System.ComponentModel.TypeConverter();
			ParametersCollection PC = new ParametersCollection();
			ParametersCollection PC1 = new ParametersCollection();
			// В цикл попадают только измененные строки. Но цикл проходит по всем записям таблицы
			for(i = 0; i < pTable.Rows.Count; i++)
			{
				if(pTable.Rows[i].RowState == DataRowState.Modified)
				{
					PC.Clear();
					PC1.Clear();
					for(j = 0; j < pTable.Columns.Count; j++)
					{
						Parameter p = new Parameter();
						p.ColumnName = pTable.Columns[j].ColumnName;
						p.DbType = ctConvert(pTable.Columns[j].DataType);
						p.Value = pTable.Rows[i][j];
						PC.Add(p) ;
					}
					// The primary-key columns form the match condition passed as PC1 and joined
					// with AND, while PC carries every column as the new values.
					for(j = 0; j < pTable.PrimaryKey.Length; j++)
					{
						Parameter p = new Parameter();
						p.ColumnName = pTable.PrimaryKey[j].ColumnName;
						p.DbType = ctConvert(pTable.Columns[p.ColumnName].DataType);
						p.Value = pTable.Rows[i][p.ColumnName];
						PC1.Add(p) ;
					}
					CBase.Update(TableName, PC, PC1, "AND");
				}
				else if(pTable.Rows[i].RowState == DataRowState.Added)
				{
					PC.Clear();
					for(j = 0; j < pTable.Columns.Count; j++)
					{
						Parameter p = new Parameter();
						p.ColumnName = pTable.Columns[j].ColumnName;
						p.DbType = ctConvert(pTable.Columns[j].DataType);
						p.Value = pTable.Rows[i][j];
						PC.Add(p) ;
					}
					CBase.Insert(TableName, PC);
				}
				else if(pTable.Rows[i].RowState == DataRowState.Deleted)
				{
					PC.Clear();
					string s = "";
					for(j = 0; j < pTable.PrimaryKey.Length; j++)
					{
					}
				}
				// Accepting changes after each row resets it to Unchanged, so a later call does
				// not send it again.
				pTable.Rows[i].AcceptChanges();
			}
			CBase.CommitTransaction();
		}

		private DbType	ctConvert(Type pType)
		{
			// Maps by the CLR type name. Double and any unlisted type map to DbType.Single; for
			// example, a Boolean column is sent as Single.
			if(pType.Name == "Int32")
			{
				return DbType.Int32;
			}
			else if(pType.Name == "Single")
			{
				return DbType.Single;
			}
			else if(pType.Name == "DateTime")
			{
				return DbType.DateTime;
			}
			else if(pType.Name == "Double")
			{
				return DbType.Single;
			}
			else if(pType.Name == "String")
			{
				return DbType.String;
			}
			else
			{
				return DbType.Single;
			}
		}

		public int GetDataItemTime(ref DataTable pTable, int DBCode, DateTime bTime, DateTime eTime)
		{
			return 0;
		}

		public int GetDataItemLocalTime(ref DataTable pTable, int DBCode, DateTime bTime, DateTime eTime)
		{
			return 0;
		}

		public int LoadData()
		{
			refPriborConn = CBase.Execute("Select * FROM refPriborConn");
			// The always-false WHERE returns no rows but keeps the column layout. This gives empty
			// buffers whose NewRow has the columns AddValue and its siblings fill.
			DataWr = CBase.Execute("SELECT * FROM Data WHERE 1<>1");
			DataTextWr = CBase.Execute("SELECT * FROM DataText WHERE 1<>1");
			DDataWr = CBase.Execute("SELECT * FROM DData WHERE 1<>1");
			// bFillSchema is set to 1 while loading TItems and the reference tables, set to 2 for
			// TJournal, and reset to 0 afterwards.
			CBase.bFillSchema = 1;
			TItems = CBase.Execute("SELECT * FROM Items");
			TObjectProp = CBase.Execute("SELECT * FROM refObjectProp");
			refProperty = CBase.Execute("SELECT * FROM refProperty");
			refPropertyType = CBase.Execute("SELECT * FROM refPropertyType");
			CBase.bFillSchema = 2;
			TJournal = CBase.Execute("SELECT * FROM TJournal");
			CBase.bFillSchema = 0;
			// Takes the highest DataID across all three data tables so that new rows continue
			// after it. For example, maxima 5, 9 and 7 make DataID 9, and the next row gets 10. An
			// empty table's NULL is ignored by the outer MAX; with all three tables empty, the
			// result is NULL and DataID starts at 1.
			object LastDataID = CBase.ExecuteScalar("SELECT MAX(m) FROM (SELECT MAX(DataID) m FROM Data UNION ALL SELECT MAX(DataID) FROM DData UNION ALL SELECT MAX(DataID) FROM DataText)");
			object LastItemID = CBase.ExecuteScalar("SELECT MAX(ID) FROM Items");
			// If Items is empty, the DBNull result leaves MaxID at its current value, which is 2
			// on a fresh instance.
			if(!Convert.IsDBNull(LastItemID))
				if(LastItemID != null)
					MaxID = Convert.ToInt32(LastItemID);
				else
					MaxID = 2;
			if(!Convert.IsDBNull(LastDataID))
				DataID = Convert.ToInt32(LastDataID);
			else
				DataID = 1;
			return 0;
		}

		/*
		 * Проверяет наличии переменной в таблице и добавляет. Если переменная есть возвразает ID
		 */
		public void UpdateItem(string pItemName, out int ID)
		{
			// Single quotes are doubled for the DataTable.Select filter, so a'b becomes a''b.
			string FilterName = pItemName == null ? null : pItemName.Replace("'", "''");
			DataRow[] ItemRows = TItems.Select("Name = '" + FilterName + "'");
			if(ItemRows.Length > 0)
			{
				ID = Convert.ToInt32(ItemRows[0]["ID"]);
			}
			else
			{
				// An unknown name gets ID MaxID + 1 and a placeholder ShortName. The row stays
				// Added in TItems until SaveTable inserts it.
				DataRow Row = TItems.NewRow();
				Row["Name"] = pItemName;
				Row["ID"] = MaxID + 1;
				Row["ShortName"] = "Short";
				TItems.Rows.Add(Row);
				ID = (MaxID + 1);
				MaxID ++;
			}
		}

		public void GetLastItemValue(int ID, out DateTime? PTime, out DateTime? PLocTime)
		{
			Object val;
			DataRowCollection TempRows = TItems.Rows;

			// Both outputs are null when the item row is missing or its time column is DBNull.
			DataRow Row = TempRows.Find(ID);
			if(Row != null)
			{
				val = Row["LastTime"];
				if(!Convert.IsDBNull(val))
					PTime = (DateTime)val;
				else
					PTime = null;
				val = Row["LastLocalTime"];
				if(!Convert.IsDBNull(val))
					PLocTime = (DateTime)val;
				else
					PLocTime = null;
			}
			else
			{
				PTime = null;
				PLocTime = null;
			}
		}

		/// <summary>
		/// Children are removed depth-first; each node's refObject row, properties and
		/// connection are deleted after its own subtree.
		/// </summary>
		public int RemoveObject(TreeData pData)
		{
			int c = pData.Items.Count;
			// Each node's refLink rows are deleted before its children are visited. The filter
			// strings are built by concatenating ElemCode.
			CBase.Delete("refLink", "ObjectMainCode = " + pData.ElemCode);
			for(int i = 0; i < c; i++)
			{
				TreeData Temp = (TreeData)pData.Items[i];
				RemoveObject(Temp);
			}
			CBase.Delete("refObject", "ObjectCode = " + pData.ElemCode);
			CBase.Delete("refObjectProp", new Parameter("ObjectCode", pData.ElemCode));
			CBase.Delete("refPriborConn", new Parameter("PriborCode", pData.ElemCode));
			return 0;
		}

	}
}
