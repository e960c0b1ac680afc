using System;
using WelviDex.TallaRen;
using WelviDex.TreeLogic;
using Xunit;

namespace OPCClient.Tests
{
    /// <summary>
    /// Radio counter over ModBus with inputs 1, 3 and 4 fitted; archive values are 1000 * age + input
    /// (the data and checks of RCounterSimpleTests).
    /// </summary>
    public class RCounterMBTests
    {
        readonly DateTime Now = DateTime.Now;
        readonly DateTime Hour = DateTime.Now.Date.AddHours(DateTime.Now.Hour);

        /// <summary>
        /// 24 hourly records (the archive starts 2.5 h before this hour) and 13 days.
        /// </summary>
        Poll Meter()
        {
            return RCounterSimpleTests.Meter("RCounterMB", Now, Hour, Hour.AddMinutes(-150), 13);
        }

        [Fact]
        public void AddsAndPollsCountersAndClock()
        {
            using (Poll p = Meter())
            {
                TreeData Dev = RCounterSimpleTests.AssertTreeCountersAndClock(p, ProtocolType.ModBus, Now);
                Assert.Equal("Время", ((TreeData)((TreeData)Dev.Items[3]).Items[0]).Name);
            }
        }

        [Fact]
        public void PollsHourlyArchiveAfterArchiveStart()
        {
            using (Poll p = Meter())
                RCounterSimpleTests.AssertArchive(p, ProtocolType.ModBus, 1, 2, h => Hour.AddHours(-h));
        }

        [Fact]
        public void PollsDailyArchiveWithinFirstInterval()
        {
            using (Poll p = Meter())
                // the first read reaches back FirstIntervalDay (10) days: pages for today .. 8 days ago
                RCounterSimpleTests.AssertArchive(p, ProtocolType.ModBus, 2, 8, d => Now.Date.AddDays(-d));
        }

        [Fact]
        public void MeterRefusingCountersStoresNoValues()
        {
            RCounterSimpleTests.AssertRefusedCounters("RCounterMB", ProtocolType.ModBus);
        }
    }
}
