using System;
using System.Data;
using System.IO;
using System.Linq;
using WelviDex;
using WelviDex.TallaRen;
using WelviDex.TreeLogic;
using Xunit;

namespace OPCClient.Tests
{
    /// <summary>
    /// The node report (DoReport) and the month statement (DoReportMonth) over values stored
    /// straight into a new project, shown through the FastReport stand-in.
    /// </summary>
    public class ReportTests : IDisposable
    {
        readonly string File1 = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
        readonly MainForm Main = new MainForm();
        readonly ClProject p;
        readonly FormOPCProject f;
        readonly DateTime Day = new DateTime(2026, 3, 10);

        public ReportTests()
        {
            Main.NewProject(File1);
            p = Main.CProjectLib.CProject;
            f = p.CPForm.CFormProj;
            p.CProjectLib.InitRepPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Reports");
            p.CProjectLib.MonthVedPath = Path.Combine(p.CProjectLib.InitRepPath, "MonthVed.frx");
            Assert.True(File.Exists(p.CProjectLib.MonthVedPath));
        }

        public void Dispose()
        {
            Main.CloseProject();
            Main.Dispose();
            File.Delete(File1);
        }

        /// <summary>
        /// A child that Device puts before the archive, when named.
        /// </summary>
        string FirstChild;

        /// <summary>
        /// Device makes each leaf a node of a value and a status, as the KARAT archives are.
        /// </summary>
        bool Pairs;

        /// <summary>
        /// A device with one archive of the given type and leaves; returns the archive.
        /// </summary>
        TreeData Device(string pName, int pCode, string pArh, int pTypeArh, int pVarType, params string[] pLeaves)
        {
            TreeData Dev = new TreeData(p, TreeData.Pribor, 1);
            Dev.Name = pName;
            Dev.TechType = 1;
            Dev.TypeArh = 10;
            Dev.DataCode = pCode;
            Dev.Connection = new ConnParam();
            Dev.Connection.PrbType = PriborType.SET4TM;
            Dev.Connection.tConn = ConnType.TCPConn;
            if (FirstChild != null) Child(Dev, TreeData.Pribor, FirstChild, 0, 0);
            TreeData Arh = Child(Dev, TreeData.Pribor, pArh, pTypeArh, 0);
            foreach (string sLeaf in pLeaves)
            {
                TreeData Leaf = Child(Arh, 6, sLeaf, pTypeArh, pVarType);
                foreach (string sSub in Pairs ? new[] { "Значение", "Статус" } : new string[0])
                    Child(Leaf, 6, sSub, pTypeArh, pVarType);
            }
            p.AddPribor(Dev, 1);
            p.UpdateItem(Dev, 1);
            p.SaveItems();
            return Arh;
        }

        /// <summary>
        /// A new shown node added under pParent.
        /// </summary>
        TreeData Child(TreeData pParent, int pType, string pName, int pTypeArh, int pVarType)
        {
            TreeData Node = new TreeData(p, pType, 1);
            Node.Name = pName;
            Node.TechType = 1;
            Node.TypeArh = pTypeArh;
            Node.VarType = pVarType;
            Node.PParent = pParent;
            pParent.AddItem(Node);
            return Node;
        }

        void Store(TreeData pArh, int pLeaf, DateTime pTime, double pValue)
        {
            TreeData Leaf = (TreeData)pArh.Items[pLeaf];
            if (Pairs) Leaf = (TreeData)Leaf.Items[0];
            p.DM1.AddValue(0, Leaf.DBCode, pTime, pTime, 192, pValue);
        }

        /// <summary>
        /// Hours 0..5 of a day: T1 10..60, Q and heat 1..6, operating time 1 per hour, error code
        /// 0..5, volume 1..6.
        /// </summary>
        TreeData Hourly()
        {
            TreeData Arh = Device("SET-4TM", 7, "Почасовой архив", 2, 4, "T1", "Q", "Наработка", "Количество теплоты", "Код ошибки", "Объём - канал 1");
            for (int h = 0; h < 6; h++)
            {
                Store(Arh, 0, Day.AddHours(h), 10 * (h + 1));
                Store(Arh, 1, Day.AddHours(h), h + 1);
                Store(Arh, 2, Day.AddHours(h), 1);
                Store(Arh, 3, Day.AddHours(h), h + 1);
                Store(Arh, 4, Day.AddHours(h), h);
                Store(Arh, 5, Day.AddHours(h), h + 1);
            }
            p.DM1.EndSave();
            return Arh;
        }

        [Fact]
        public void NodeReportSumsAndMeans()
        {
            TreeData Arh = Hourly();
            f.TWTreeMain.SelectedNode = Arh.pNode;
            f.DTPBeg.Value = Day;
            f.DTPEnd.Value = Day;
            f.ShowReport();

            Assert.Equal(6, p.TReport.Rows.Count);
            Assert.Equal(Day.AddHours(2), p.TReport.Rows[2]["PDate"]);
            Assert.Equal(3f, p.TReport.Rows[2]["Q"]);
            Assert.Equal(2f, p.TReport.Rows[2]["Почасовой архив.Код ошибки"]);
            DataRow Summ = p.TReportSumm.Rows[0];
            Assert.Equal(21f, Summ["Q_Summ"]);
            Assert.Equal(35f, Summ["T1_Summ"]);
            Assert.Equal(6f, Summ["Наработка_Summ"]);
            Assert.Equal(18f, Summ["Наработка_FinErr"]);
            Assert.Equal(Day.AddHours(5), Summ["ExistEnd"]);
            // Operating time under 70 over the last three rows ends the averages one row early.
            DataRow Title = p.TReportTitle.Rows[0];
            Assert.Equal("SET-4TM", Title["Pribor"]);
            Assert.Equal(40f, Title["T1_Avg"]);
            Assert.Equal(4f, Title["Q_Avg"]);
            Assert.Equal(1f, Title["Наработка_Avg"]);
            Assert.Single(p.PropTable.Rows);
        }

        [Fact]
        public void RunningTotals()
        {
            TreeData Arh = Hourly();
            p.DoReport(Arh.pNode, Day, Day, 1, true);

            Assert.Equal(21f, p.TReport.Rows[5]["Q"]);
            Assert.Equal(10f, p.TReport.Rows[3]["Q"]);
            Assert.Equal(60f, p.TReport.Rows[5]["T1"]);
            Assert.Equal(21f, p.TReport.Rows[5]["Количество теплоты"]);
            Assert.Equal(21f, p.TReport.Rows[5]["Объём - канал 1"]);
            Assert.Equal(21f, p.TReportSumm.Rows[0]["Q_Summ"]);
        }

        /// <summary>
        /// The radio counter's UInt archive values are reported like the other numeric ones.
        /// </summary>
        [Fact]
        public void UIntValues()
        {
            TreeData Arh = Device("Радио-Модуль", 7, "Почасовой архив", 2, VariableType.varUInt, "Input1");
            Store(Arh, 0, Day.AddHours(1), 4);
            Store(Arh, 0, Day.AddHours(2), 5);
            p.DM1.EndSave();
            p.DoReport(Arh.pNode, Day, Day, 1, false);

            Assert.Equal(2, p.TReport.Rows.Count);
            Assert.Equal(5, p.TReport.Rows[1]["Input1"]);
            Assert.Equal(9, p.TReportSumm.Rows[0]["Input1_Summ"]);
        }

        /// <summary>
        /// A device whose first child is the user-data folder, reported with running totals: a
        /// text parameter shows its texts, and the non-operation reason its decoded codes.
        /// </summary>
        [Fact]
        public void TextAndReasonColumnsUnderAUserDataFolder()
        {
            FirstChild = "Пользовательские данные";
            TreeData Arh = Device("SET-4TM", 7, "Почасовой архив", 2, 4, "Q", "Причина ненаработки", "Режим");
            TreeData Mode = (TreeData)Arh.Items[2];
            Mode.VarType = DatabaseLib.OleDbLib.fdDAT;
            for (int h = 0; h < 3; h++)
            {
                Store(Arh, 0, Day.AddHours(h), h + 1);
                Store(Arh, 1, Day.AddHours(h), 0);
                p.DM1.AddTextValue(0, Mode.DBCode, Day.AddHours(h), Day.AddHours(h), 192, "Авто");
            }
            p.DM1.EndSave();
            p.DoReport(Arh.pNode, Day, Day, 1, true);

            Assert.Equal(3, p.TReport.Rows.Count);
            Assert.Equal(6f, p.TReport.Rows[2]["Q"]);
            Assert.Equal("Ok", p.TReport.Rows[2]["Причина ненаработки"]);
            Assert.Equal("Авто", p.TReport.Rows[2]["Режим"]);
        }

        /// <summary>
        /// PropTable holds the device's report-flagged properties; one type has no short name.
        /// </summary>
        [Fact]
        public void DeviceProperties()
        {
            TreeData Arh = Hourly();
            p.CBase.Insert("refPropertyType", new DatabaseLib.ParametersCollection { new DatabaseLib.Parameter("PropTypeCode", 1), new DatabaseLib.Parameter("VarType", 8), new DatabaseLib.Parameter("Report", true) });
            p.CBase.Insert("refPropertyType", new DatabaseLib.ParametersCollection { new DatabaseLib.Parameter("PropTypeCode", 2), new DatabaseLib.Parameter("ShortName", "Адрес"), new DatabaseLib.Parameter("VarType", 8), new DatabaseLib.Parameter("Report", true) });
            p.CBase.Insert("refProperty", new DatabaseLib.ParametersCollection { new DatabaseLib.Parameter("PropCode", 1), new DatabaseLib.Parameter("ObjectCode", 7), new DatabaseLib.Parameter("PropTypeCode", 1), new DatabaseLib.Parameter("PropValueS", "Котельная") });
            p.CBase.Insert("refProperty", new DatabaseLib.ParametersCollection { new DatabaseLib.Parameter("PropCode", 2), new DatabaseLib.Parameter("ObjectCode", 7), new DatabaseLib.Parameter("PropTypeCode", 2), new DatabaseLib.Parameter("PropValueS", "Ленина 1") });
            p.DM1.LoadData();
            p.DoReport(Arh.pNode, Day, Day, 1, false);

            Assert.Equal("Котельная", p.PropTable.Rows[0]["[Pole0]1"]);
            Assert.Equal("Ленина 1", p.PropTable.Rows[0]["Адрес1"]);
        }

        /// <summary>
        /// An integrator read on Jan 15, Feb 15 and Mar 11 is carried on to the period end, Mar 14.
        /// </summary>
        [Theory]
        [InlineData(false, 12f, 12f, 12f)]
        [InlineData(true, 12f, 13f, 40f / 3)]
        public void FillToThePeriodEnd(bool bCurr, float f1, float f2, float f3)
        {
            TreeData Arh = Device("SET-4TM", 7, "Помесячный интегратор", 5, 4, "Q");
            Store(Arh, 0, new DateTime(2026, 1, 15), 9);
            Store(Arh, 0, new DateTime(2026, 2, 15), 12);
            Store(Arh, 0, new DateTime(2026, 3, 11), 15);
            p.DM1.EndSave();
            if (bCurr) f.RBFillCurr.Checked = true;
            else f.RBFillAveOne.Checked = true;
            p.DoReport(Arh.pNode, new DateTime(2026, 1, 10), new DateTime(2026, 3, 14), 1, false);

            Assert.Equal(6, p.TReport.Rows.Count);
            Assert.Equal(new DateTime(2026, 3, 12), p.TReport.Rows[3]["PDate"]);
            Assert.Equal(new DateTime(2026, 3, 14), p.TReport.Rows[5]["PDate"]);
            Assert.Equal(new[] { 9f, 12f, 15f, f1, f2, f3 }, new[] { 0, 1, 2, 3, 4, 5 }.Select(i => (float)p.TReport.Rows[i]["Q"]));
        }

        /// <summary>
        /// Two devices for January 2027: an integrator (consumption: January minus December) and a
        /// plain monthly archive of a pulse counter (UInt values, its own January value).
        /// </summary>
        void MonthStatement(bool bConsumption)
        {
            TreeData Arh1 = Device("Счетчик 1", 7, "Помесячный интегратор", 5, 4, "Q");
            TreeData Arh2 = Device("Счетчик 2", 8, "Помесячный архив", 4, VariableType.varUInt, "V");
            Store(Arh1, 0, new DateTime(2026, 12, 1), 1200);
            Store(Arh1, 0, new DateTime(2027, 1, 1), 1350);
            Store(Arh2, 0, new DateTime(2026, 12, 1), 30);
            Store(Arh2, 0, new DateTime(2027, 1, 1), 40);
            p.DM1.EndSave();
            f.RBMonthC.Checked = bConsumption;
            f.FillRepMonth();
            foreach (System.Windows.Forms.ListViewItem Item in f.LVRepMonth.Items) Item.Checked = true;
            f.DTPMonth.Value = new DateTime(2027, 1, 20);
            f.ShowReportMonth(1);
            Assert.Equal(2, p.TReport.Rows.Count);
            Assert.Equal("Счетчик 1", p.TReport.Rows[0]["PriborName"]);
            Assert.Equal(new DateTime(2027, 1, 1), p.TReport.Rows[0]["PDateCur"]);
            Assert.Equal(40, p.TReport.Rows[1]["V"]);
        }

        [Fact]
        public void MonthStatementConsumption()
        {
            MonthStatement(true);
            Assert.Equal(150f, p.TReport.Rows[0]["Q"]);
            Assert.Equal(new DateTime(2026, 12, 1), p.TReport.Rows[0]["PDatePrev"]);
        }

        /// <summary>
        /// The same where each parameter is a value and status pair: the pair's node is read over
        /// the report month too.
        /// </summary>
        [Fact]
        public void MonthStatementConsumptionOfValueStatusPairs()
        {
            Pairs = true;
            MonthStatementConsumption();
        }

        [Fact]
        public void MonthStatementValues()
        {
            MonthStatement(false);
            Assert.Equal(1350f, p.TReport.Rows[0]["Q"]);
            Assert.Equal(DBNull.Value, p.TReport.Rows[0]["PDatePrev"]);
        }
    }
}
