// The data file of the radio pulse counter, shared by its stand-ins over ModBus RTU (RCounterMB) and the Simple protocol (RCounter).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MeterStandIn
{
    /// <summary>
    /// Data file: address; serial (8 digits); inputs (fitted input numbers, e.g. "1 3 4"); clock (device
    /// time); since (time the archives start from: records up to it are not valid); current (one counter
    /// per fitted input; without it the meter refuses the counters page); "hour = yyyy-MM-dd HH:00 /
    /// v v v" and "day = yyyy-MM-dd / v v v" repeated.
    /// Page 0 holds the counters, page k (1..0x7F) the day k-1 days before the clock's date, page
    /// 0x80+h the hourly slot of hour h (the last 24 hours).
    /// </summary>
    public abstract class RadioCounter : IMeter
    {
        protected readonly MeterData D;
        protected readonly DateTime Clock, Since;
        protected readonly List<int> Inputs = new List<int>();

        protected RadioCounter(MeterData d)
        {
            D = d;
            Clock = Time(d["clock"]);
            Since = Time(d["since"]);
            foreach (string s in d["inputs"].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                Inputs.Add(int.Parse(s));
        }

        public abstract byte[] Answer(byte[] rq);

        static DateTime Time(string s)
        {
            return DateTime.Parse(s, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The time word: hour in the top 5 bits, 2-second units since the hour below; the date
        /// word: days since 1 Jan 2012.
        /// </summary>
        protected static int TimeWord(DateTime t)
        {
            return t.Hour << 11 | (t.Minute * 60 + t.Second) / 2;
        }

        protected static int DateWord(DateTime t)
        {
            return (t.Date - new DateTime(2012, 1, 1)).Days;
        }

        /// <summary>
        /// Values of a "hour"/"day" record whose time part meets the test.
        /// </summary>
        string[] Record(string key, Func<DateTime, bool> at)
        {
            foreach (string r in D.All(key))
            {
                string[] p = r.Split('/');
                if (at(Time(p[0].Trim())))
                    return p[1].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            }
            return null;
        }

        /// <summary>
        /// Day record count: days from the oldest "day" record to the clock's date.
        /// </summary>
        protected int Days()
        {
            int days = 0;
            foreach (string r in D.All("day"))
                days = Math.Max(days, (Clock.Date - Time(r.Split('/')[0].Trim())).Days + 1);
            return days;
        }

        /// <summary>
        /// Without a "current" line the meter refuses the counters page (page 0).
        /// </summary>
        protected bool Refused(int page)
        {
            return page == 0 && D.All("current").Count == 0;
        }

        /// <summary>
        /// The values of a page, one per fitted input; null for a slot without a record.
        /// </summary>
        protected string[] PageValues(int page)
        {
            if (page == 0)
                return D["current"].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            else if (page < 0x80)
                return Record("day", t => t == Clock.Date.AddDays(1 - page));
            else
                return Record("hour", t => t.Hour == page - 0x80 && t <= Clock && t > Clock.AddDays(-1));
        }
    }
}
