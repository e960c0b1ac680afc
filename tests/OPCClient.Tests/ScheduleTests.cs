/*
 * Tests the main window's polling menu against a KM meter. It sets interval 1, clicks Старт, and
 * pumps the message loop until the first leaf has two value rows. It then clicks Стоп and checks
 * that no third row arrives.
 */
using System;
using System.Windows.Forms;
using WelviDex.TallaRen;
using WelviDex.TreeLogic;
using Xunit;

namespace OPCClient.Tests
{
    /// <summary>
    /// The main window's Опрос Старт/Стоп commands with a one-minute polling interval.
    /// </summary>
    public class ScheduleTests
    {
        /// <summary>
        /// Spins the WinForms message loop on the test thread until Done returns true or Seconds
        /// have passed, so timers and UI callbacks can run. It returns silently on timeout, which
        /// leaves the caller's next assertion to fail.
        /// </summary>
        static void Pump(Func<bool> Done, int Seconds)
        {
            DateTime End = DateTime.Now.AddSeconds(Seconds);
            while (!Done() && DateTime.Now < End)
            {
                Application.DoEvents();
                // A 20 ms sleep keeps the wait from busy-spinning between message-loop passes.
                System.Threading.Thread.Sleep(20);
            }
        }

        [Fact]
        public void StartPollsEveryIntervalAndStopEndsIt()
        {
            using (Poll p = new Poll("type = KM", "address = 5", "serial = KM1234",
                "input = 1", "input = 0", "input = 1", "input = 1", "output = 1"))
            {
                TreeData Dev = p.Add(PriborType.KM, ProtocolType.ModBus, 5);
                TreeData Leaf = (TreeData)((TreeData)Dev.Items[0]).Items[0];
                // Two rows within 90 seconds, then none in the next 65, is what a one-minute
                // interval should produce.
                p.Main.CProjectLib.IntervalCurr = 1;
                ToolStripMenuItem Menu = (ToolStripMenuItem)p.Main.MainMenuStrip.Items[1];
                Menu.DropDownItems[0].PerformClick();   // Старт
                // While polling runs, Старт stays disabled, and Стоп re-enables it.
                Assert.False(Menu.DropDownItems[0].Enabled);

                Pump(() => p.Values(Leaf).Rows.Count >= 2, 90);
                Assert.Equal(2, p.Values(Leaf).Rows.Count);
                Menu.DropDownItems[1].PerformClick();   // Стоп
                Assert.True(Menu.DropDownItems[0].Enabled);
                // no third poll a minute later
                Pump(() => false, 65);
                Assert.Equal(2, p.Values(Leaf).Rows.Count);
            }
        }
    }
}
