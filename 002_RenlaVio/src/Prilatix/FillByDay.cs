/*
 * Per-day totals for a list of Fill items: distance, parking, fixed entries, hours and time. The
 * durations are also exposed as strings formatted by BaseFill.CalcDuration.
 */
using System;
using System.Collections.Generic;


namespace Prilatix
{
    public class FillByDay
    {
        public List<Fill> Items { get; set; }
        public double TotalDistance { get; set; }
        public double TotalParking { get; set; }
        public int FixedCount { get; set; }
        public double TotalFixed { get; set; }

        public long InternalsDuration { get; set; }

        public int InternalsCount { get; set; }
        public double TotalHour { get; set; }
        public TimeSpan TotalTime { get; set; }

        public string DurationVal => BaseFill.CalcDuration(TotalTime);
        /// <summary>
        /// InternalsDuration counts seconds; for example, 5400 becomes a 1h30m TimeSpan before
        /// formatting.
        /// </summary>
        public string IntenralsDurationVal => BaseFill.CalcDuration(TimeSpan.FromSeconds(InternalsDuration));
    }
}
