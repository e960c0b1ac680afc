/*
 * Wraps one SQLite connection to the project file and builds SELECT, INSERT, UPDATE and DELETE
 * text from Parameter lists. Placeholders are numbered @p0, @p1 in list order, and Command binds
 * the same array by that position. Every public call takes LockBase. BeginTransaction keeps that
 * lock until the matching CommitTransaction, so other threads wait while a transaction is open and
 * their commands cannot join it. Open needs a file name set through Filename first; Command opens
 * the connection lazily when none exists yet.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Text;
using System.Threading;

namespace DatabaseLib
{
    /// <summary>
    /// The project file: one SQLite connection shared by the window and the polling threads. A
    /// transaction holds the connection for its thread until it is committed; a new file gets the
    /// schema (Schema.sql) when it is first opened.
    /// </summary>
    public class dbFacade
    {
        /// <summary>
        /// Null until the first Open; replaced whenever Open sees a different file name.
        /// </summary>
        public SQLiteConnection connect;
        /// <summary>
        /// 1: fill with the primary keys, so that Rows.Find works; otherwise a plain fill.
        /// </summary>
        public int bFillSchema = 0;
        private string sFileName;
        /// <summary>
        /// sFileName is the requested file and sOpenFile the one the connection really uses; Open
        /// compares them to decide whether to reopen.
        /// </summary>
        private string sOpenFile;
        /// <summary>
        /// Every new command is bound to this transaction; only the outermost BeginTransaction sets
        /// it, and the outermost commit clears it.
        /// </summary>
        private SQLiteTransaction cTrans;
        /// <summary>
        /// Nesting depth of BeginTransaction calls made by the thread holding the lock.
        /// </summary>
        private int nTrans;
        private readonly object LockBase = new object();

        public string Filename
        {
            set { sFileName = value; }
        }

        public void Open()
        {
            lock (LockBase)
            {
                // The same file is already open, so repeated Open calls do nothing.
                if (connect != null && sOpenFile == sFileName)
                    return;
                if (connect != null)
                    connect.Close();
                connect = new SQLiteConnection("Data Source=" + sFileName);
                connect.Open();
                sOpenFile = sFileName;
                // An empty sqlite_master means the file has no tables, views or indexes yet, so
                // the embedded script is run as one command text. ExecuteScalar re-enters LockBase
                // on the same thread, which Monitor allows.
                if (Convert.ToInt32(ExecuteScalar("SELECT COUNT(*) FROM sqlite_master")) == 0)
                {
                    using (Stream s = typeof(dbFacade).Assembly.GetManifestResourceStream("DatabaseLib.Schema.sql"))
                    using (StreamReader r = new StreamReader(s))
                        Command(r.ReadToEnd()).ExecuteNonQuery();
                }
            }
        }

        private SQLiteCommand Command(string sql, params Parameter[] pars)
        {
            if (connect == null)
                Open();
            // While cTrans is set, callers hold LockBase, so only the transaction's own thread
            // builds commands and they all run inside the transaction.
            SQLiteCommand cmd = new SQLiteCommand(sql, connect, cTrans);
            for (int i = 0; i < pars.Length; i++)
            {
                // A null value is sent as DBNull so the column gets SQL NULL; DbType.Object leaves
                // the type the provider infers.
                SQLiteParameter p = cmd.Parameters.AddWithValue("@p" + i, pars[i].Value ?? DBNull.Value);
                if (pars[i].DbType != DbType.Object)
                    p.DbType = pars[i].DbType;
            }
            return cmd;
        }

        private DataTable Fill(string sql, params Parameter[] pars)
        {
            lock (LockBase)
            {
                DataTable table = new DataTable();
                SQLiteDataAdapter adapter = new SQLiteDataAdapter(Command(sql, pars));
                if (bFillSchema == 1)
                    adapter.MissingSchemaAction = MissingSchemaAction.AddWithKey;
                adapter.Fill(table);
                return table;
            }
        }

        public DataTable Execute(string sql)
        {
            return Fill(sql);
        }

        /// <summary>
        /// SELECT * FROM pTable WHERE c1 op @p0 AND ...; rows in ascending Time where the table has it.
        /// </summary>
        public DataTable Execute(string pTable, params Parameter[] pWhere)
        {
            StringBuilder sql = Where("SELECT * FROM " + pTable, pWhere);
            if (Execute("PRAGMA table_info(" + pTable + ")").Select("name = 'Time'").Length > 0)
                sql.Append(" ORDER BY Time");
            return Fill(sql.ToString(), pWhere);
        }

        private static StringBuilder Where(string sql, Parameter[] pWhere)
        {
            StringBuilder res = new StringBuilder(sql);
            // Placeholder i matches array index i, which is how Command binds the same array.
            for (int i = 0; i < pWhere.Length; i++)
                res.Append(i == 0 ? " WHERE " : " AND ").Append(pWhere[i].ColumnName + " " + pWhere[i].Operator + " @p" + i);
            return res;
        }

        public object ExecuteScalar(string sql)
        {
            lock (LockBase)
                return Command(sql).ExecuteScalar();
        }

        private int NonQuery(string sql, params Parameter[] pars)
        {
            lock (LockBase)
                return Command(sql, pars).ExecuteNonQuery();
        }

        public int Insert(string pTable, ParametersCollection pValues)
        {
            string[] cols = new string[pValues.Count];
            string[] names = new string[pValues.Count];
            for (int i = 0; i < pValues.Count; i++)
            {
                cols[i] = pValues[i].ColumnName;
                names[i] = "@p" + i;
            }
            // Example: columns A and B give INSERT INTO T (A, B) VALUES (@p0, @p1). Returns the
            // number of rows written.
            return NonQuery("INSERT INTO " + pTable + " (" + string.Join(", ", cols) + ") VALUES (" + string.Join(", ", names) + ")", pValues.ToArray());
        }

        public int Update(string pTable, ParametersCollection pSet, ParametersCollection pWhere, string pJoin)
        {
            // SET values come first and conditions after, so a single index i numbers both the
            // placeholder text and the bound array.
            Parameter[] pars = new Parameter[pSet.Count + pWhere.Count];
            pSet.CopyTo(pars);
            pWhere.CopyTo(pars, pSet.Count);
            string[] sets = new string[pSet.Count];
            string[] conds = new string[pWhere.Count];
            for (int i = 0; i < pars.Length; i++)
            {
                // SET always uses = and ignores Operator; conditions use their own Operator and
                // are joined by pJoin. Example: set {A} and where {Id, Kind} with pJoin "OR" give
                // UPDATE T SET A = @p0 WHERE Id = @p1 OR Kind = @p2.
                if (i < pSet.Count)
                    sets[i] = pars[i].ColumnName + " = @p" + i;
                else
                    conds[i - pSet.Count] = pars[i].ColumnName + " " + pars[i].Operator + " @p" + i;
            }
            string sql = "UPDATE " + pTable + " SET " + string.Join(", ", sets);
            // Without conditions there is no WHERE clause, so every row is updated.
            if (conds.Length > 0)
                sql += " WHERE " + string.Join(" " + pJoin + " ", conds);
            return NonQuery(sql, pars);
        }

        public int Delete(string pTable, string pWhere)
        {
            // pWhere is inserted as SQL text as it is, and nothing is bound.
            return NonQuery("DELETE FROM " + pTable + " WHERE " + pWhere);
        }

        public int Delete(string pTable, params Parameter[] pWhere)
        {
            // An empty condition list gives DELETE FROM pTable with no WHERE, which removes all
            // rows.
            return NonQuery(Where("DELETE FROM " + pTable, pWhere).ToString(), pWhere);
        }

        public void BeginTransaction()
        {
            // The lock taken here is released only in CommitTransaction, which must run on the
            // same thread once per BeginTransaction. Example: two nested Begins give nTrans 2. The
            // first Commit drops it to 1 and frees one lock level; the second commits and frees
            // the lock.
            Monitor.Enter(LockBase);
            if (nTrans++ == 0)
            {
                if (connect == null)
                    Open();
                cTrans = connect.BeginTransaction();
            }
        }

        public void CommitTransaction()
        {
            if (--nTrans == 0)
            {
                cTrans.Commit();
                cTrans = null;
            }
            Monitor.Exit(LockBase);
        }
    }
}
