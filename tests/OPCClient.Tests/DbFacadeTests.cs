/*
 * Each test opens a new database file in the temp folder through dbFacade, then closes and deletes
 * it afterwards. The tests insert rows with typed parameters and read them back through Execute,
 * Rows.Find, Update and ExecuteScalar.
 */
using System;
using System.Data;
using System.IO;
using DatabaseLib;
using Xunit;

namespace OPCClient.Tests
{
    public class DbFacadeTests : IDisposable
    {
        readonly string File1 = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
        readonly dbFacade Base = new dbFacade();

        public DbFacadeTests()
        {
            // Filename is set before Open, so that file is the one opened.
            Base.Filename = File1;
            Base.Open();
        }

        public void Dispose()
        {
            Base.connect.Close();
            File.Delete(File1);
        }

        void AddValue(int id, int item, DateTime time, double value)
        {
            ParametersCollection pc = new ParametersCollection();
            pc.Add("DataID", id, DbType.Int32);
            pc.Add("ItemID", item, DbType.Int32);
            pc.Add("Time", time, DbType.DateTime);
            pc.Add("Value", value, DbType.Double);
            Base.Insert("Data", pc);
        }

        [Fact]
        public void SelectsWithParametersInAscendingTime()
        {
            DateTime t = new DateTime(2026, 1, 1);
            Base.BeginTransaction();
            AddValue(1, 5, t.AddHours(3), 3);
            AddValue(2, 5, t.AddHours(1), 1);
            AddValue(3, 6, t.AddHours(2), 9);
            AddValue(4, 5, t.AddHours(2), 2);
            AddValue(5, 5, t.AddHours(9), 4);
            Base.CommitTransaction();

            // Only item 5 at hours 1, 2 and 3 passes: the hour-9 row fails Time < t + 5 h, and the
            // item-6 row fails the ItemID filter. The rows were inserted as hours 3, 1, 2, so the
            // ascending order comes from Execute.
            DataTable dt = Base.Execute("Data", new Parameter("ItemID", 5), new Parameter("Time", ">=", t), new Parameter("Time", "<", t.AddHours(5)));

            Assert.Equal(new[] { 1.0, 2.0, 3.0 }, new[] { (double)dt.Rows[0]["Value"], (double)dt.Rows[1]["Value"], (double)dt.Rows[2]["Value"] });
            Assert.Equal(t.AddHours(1), (DateTime)dt.Rows[0]["Time"]);
        }

        [Fact]
        public void FindsRowsByPrimaryKeyOnlyWhenFilledWithSchema()
        {
            ParametersCollection pc = new ParametersCollection();
            pc.Add("ObjectCode", 4, DbType.Int32);
            pc.Add("ObjectPropType", 2, DbType.Int32);
            pc.Add("ObjectPropValueI", 17, DbType.Int32);
            Base.Insert("refObjectProp", pc);

            // Without bFillSchema the result has no primary key, so Rows.Find cannot be used on
            // it.
            Assert.Empty(Base.Execute("SELECT * FROM refObjectProp").PrimaryKey);
            Base.bFillSchema = 1;
            // With bFillSchema = 1 the key is (ObjectCode, ObjectPropType), so the pair 4, 2 finds
            // the row.
            DataRow row = Base.Execute("SELECT * FROM refObjectProp").Rows.Find(new object[] { 4, 2 });
            Assert.Equal(17, row["ObjectPropValueI"]);

            ParametersCollection set = new ParametersCollection();
            set.Add("ObjectPropValueI", 18, DbType.Int32);
            ParametersCollection where = new ParametersCollection();
            where.Add("ObjectCode", 4, DbType.Int32);
            where.Add("ObjectPropType", 2, DbType.Int32);
            // The two where conditions are joined with AND; the table holds only this row, so the
            // scalar below reads it.
            Base.Update("refObjectProp", set, where, "AND");
            Assert.Equal(18, Base.ExecuteScalar("SELECT ObjectPropValueI FROM refObjectProp"));
        }
    }
}
