/*
 * A scripted meter stands behind the M-Bus link: Meter turns key lines into a Poll, and the tests
 * add a Compact201 device at address 5, poll it once with ReadCur, then compare the built tree and
 * the stored values. The meter's unit decides the scale: with kWh, energy is stored in MWh, and
 * with MJ it is multiplied by 0.2388458966. Extra lines passed to Meter add leaves (pressure,
 * hours run) or make the meter hang up.
 */
using System;
using System.Collections.Generic;
using System.Data;
using DatabaseLib;
using WelviDex.TallaRen;
using WelviDex.TreeLogic;
using Xunit;

namespace OPCClient.Tests
{
    /// <summary>
    /// KARAT-Компакт-201 over M-Bus: the current telegram, then nine archive telegrams in one poll.
    /// </summary>
    public class Compact201Tests
    {
        /// <summary>
        /// The archive lines are listed in mixed order (the month lines go second, third, then
        /// first), so the oldest-first order the checks expect comes from the read and storage, not
        /// from this list.
        /// </summary>
        static Poll Meter(string Unit, params string[] More)
        {
            List<string> Data = new List<string> { "type = Compact201", "address = 5", "serial = 20345678", "clock = 2026-12-13 10:25",
                "unit = " + Unit, "energy = 123457", "volume = 4567.891", "tariff1 = 2345", "tsupply = 85.4",
                "treturn = 61.2", "dt = 24.2", "flow = 1.234", "errors = 0",
                "month = 2026-11-01 / 1100 300.5", "month = 2026-12-01 / 1200 345.678", "month = 2026-10-01 / 1000 250.25",
                "day = 2026-12-13 / 80 12.5", "day = 2026-12-12 / 75 11.25", "day = 2026-12-11 / 70 10.125",
                "hour = 2026-12-13 10:00 / 5", "hour = 2026-12-13 09:00 / 4", "hour = 2026-12-13 08:00 / 3",
                "in2 month = 2026-12-01 / 20.5", "in2 month = 2026-11-01 / 18.25",
                "in2 day = 2026-12-13 / 2.5", "in2 day = 2026-12-12 / 2.25",
                "in3 month = 2026-12-01 / 30.5", "in3 month = 2026-11-01 / 28.25",
                "in3 day = 2026-12-13 / 3.5", "in3 day = 2026-12-12 / 3.25" };
            Data.AddRange(More);
            return new Poll(Data.ToArray());
        }

        /// <summary>
        /// Follows child indexes down from t; Item(Dev, 4, 1, 0) is the first leaf of the second
        /// group under Вход2.
        /// </summary>
        static TreeData Item(TreeData t, params int[] Path)
        {
            foreach (int i in Path)
                t = (TreeData)t.Items[i];
            return t;
        }

        /// <summary>
        /// The leaf's values, oldest first, as "yyyy-MM-dd HH:mm=value".
        /// </summary>
        static string[] Rows(Poll p, TreeData Leaf)
        {
            DataTable Tab = p.Values(Leaf);
            string[] res = new string[Tab.Rows.Count];
            for (int i = 0; i < res.Length; i++)
                res[i] = Convert.ToDateTime(Tab.Rows[i]["Time"]).ToString("yyyy-MM-dd HH:mm") + "="
                    + Math.Round(Convert.ToDouble(Tab.Rows[i]["Value"]), 6).ToString(System.Globalization.CultureInfo.InvariantCulture);
            return res;
        }

        [Fact]
        public void AddsAndPollsCurrentValuesAndArchives()
        {
            using (Poll p = Meter("kWh"))
            {
                TreeData Dev = p.Add(PriborType.Karat_Kompact201, ProtocolType.MBus, 5);
                Assert.Equal("КАРАТ-Компакт201 (20345678)", Dev.Name);
                Assert.Equal(new[] { "Мгновенные значения", "Почасовой", "Посуточный", "Помесячный", "Вход2", "Вход3" },
                    Array.ConvertAll(Dev.Items.ToArray(), x => ((TreeData)x).Name));
                TreeData Cur = Item(Dev, 0);
                Assert.Equal(new[] { "Астрономическое дата и время", "Q", "V", "Tпод", "Tобр", "Tдт", "F" },
                    Array.ConvertAll(Cur.Items.ToArray(), x => ((TreeData)x).Name));

                p.ReadCur(Dev);
                DataTable Clock = p.Project.CBase.Execute("DData", new Parameter("ItemID", Item(Cur, 0).DBCode));
                Assert.Single(Clock.Rows);
                // The clock leaf's value is a date and time, read from the DData table rather than
                // through Values.
                Assert.Equal(new DateTime(2026, 12, 13, 10, 25, 0), Convert.ToDateTime(Clock.Rows[0]["Value"]));
                // energy in kWh is given in MWh, as in the archives
                double[] Vals = { 123.457, 4567.891, 85.4, 61.2, 24.2, 1.234 };
                for (int i = 0; i < Vals.Length; i++)
                {
                    DataTable C = p.Values(Item(Cur, i + 1));
                    Assert.Single(C.Rows);
                    Assert.Equal(Vals[i], Convert.ToDouble(C.Rows[0]["Value"]), 6);
                }
                // energy in kWh is given in MWh, volume in m³
                Assert.Equal(new[] { "2026-12-13 08:00=0.003", "2026-12-13 09:00=0.004", "2026-12-13 10:00=0.005" }, Rows(p, Item(Dev, 1, 0)));
                Assert.Equal(new[] { "2026-12-11 00:00=0.07", "2026-12-12 00:00=0.075", "2026-12-13 00:00=0.08" }, Rows(p, Item(Dev, 2, 0)));
                Assert.Equal(new[] { "2026-12-11 00:00=10.125", "2026-12-12 00:00=11.25", "2026-12-13 00:00=12.5" }, Rows(p, Item(Dev, 2, 1)));
                Assert.Equal(new[] { "2026-10-01 00:00=1", "2026-11-01 00:00=1.1", "2026-12-01 00:00=1.2" }, Rows(p, Item(Dev, 3, 0)));
                Assert.Equal(new[] { "2026-10-01 00:00=250.25", "2026-11-01 00:00=300.5", "2026-12-01 00:00=345.678" }, Rows(p, Item(Dev, 3, 1)));
                // Each input has a daily group, then a monthly group, each with one leaf holding
                // two entries.
                Assert.Equal(new[] { "2026-12-12 00:00=2.25", "2026-12-13 00:00=2.5" }, Rows(p, Item(Dev, 4, 0, 0)));
                Assert.Equal(new[] { "2026-11-01 00:00=18.25", "2026-12-01 00:00=20.5" }, Rows(p, Item(Dev, 4, 1, 0)));
                Assert.Equal(new[] { "2026-12-12 00:00=3.25", "2026-12-13 00:00=3.5" }, Rows(p, Item(Dev, 5, 0, 0)));
                Assert.Equal(new[] { "2026-11-01 00:00=28.25", "2026-12-01 00:00=30.5" }, Rows(p, Item(Dev, 5, 1, 0)));
            }
        }

        /// <summary>
        /// Pressure (0.01 bar), and hours run (after the volume in litres, in hours as sent) next
        /// to an actuality duration that has no leaf of its own (both are named Operating Time).
        /// </summary>
        [Fact]
        public void PressureAndHoursRunAreRead()
        {
            using (Poll p = Meter("kWh", "pressure = 6.25", "optime = 1234", "actuality = 30"))
            {
                TreeData Dev = p.Add(PriborType.Karat_Kompact201, ProtocolType.MBus, 5);
                TreeData Cur = Item(Dev, 0);
                string[] Names = Array.ConvertAll(Cur.Items.ToArray(), x => ((TreeData)x).Name);
                // This list has Operating Time and P but no Tдт, so Vals below holds 1234 after
                // the volume and 6.25 in place of 24.2; the actuality line adds no leaf.
                Assert.Equal(new[] { "Астрономическое дата и время", "Q", "V", "Operating Time", "Tпод", "Tобр", "P", "F" }, Names);
                p.ReadCur(Dev);
                // MRead holds nothing once ReadCur returns.
                Assert.Equal(0, p.Project.cTaskProc.MRead.Count);
                double[] Vals = { 123.457, 4567.891, 1234, 85.4, 61.2, 6.25, 1.234 };
                for (int i = 0; i < Vals.Length; i++)
                {
                    DataTable C = p.Values(Item(Cur, i + 1));
                    Assert.Single(C.Rows);
                    Assert.Equal(Vals[i], Convert.ToDouble(C.Rows[0]["Value"]), 6);
                }
            }
        }

        /// <summary>
        /// A meter that hangs up while its archives are read (at its seventh request, the second
        /// archive telegram): the read gives up after its retries.
        /// </summary>
        [Fact]
        public void MeterHangingUpEndsTheArchiveRead()
        {
            using (Poll p = Meter("kWh", "hangup = 7"))
            {
                TreeData Dev = p.Add(PriborType.Karat_Kompact201, ProtocolType.MBus, 5);
                p.ReadCur(Dev);
                Assert.Equal(0, p.Project.cTaskProc.MRead.Count);
                // Leaf 0,1 is Q of the current values; its one row shows the current telegram was
                // stored before the meter hung up during the archive read.
                Assert.Single(p.Values(Item(Dev, 0, 1)).Rows);
            }
        }

        [Fact]
        public void EnergyInJoulesIsRead()
        {
            using (Poll p = Meter("MJ"))
            {
                TreeData Dev = p.Add(PriborType.Karat_Kompact201, ProtocolType.MBus, 5);
                p.ReadCur(Dev);
                // MJ in the archives come out times 0.2388458966 (Mcal)
                Assert.Equal(new[] { "2026-10-01 00:00=238.845897", "2026-11-01 00:00=262.730486", "2026-12-01 00:00=286.615076" },
                    Rows(p, Item(Dev, 3, 0)));
                Assert.Equal(new[] { "2026-12-13 08:00=0.716538", "2026-12-13 09:00=0.955384", "2026-12-13 10:00=1.194229" },
                    Rows(p, Item(Dev, 1, 0)));
            }
        }
    }
}
