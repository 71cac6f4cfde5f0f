/*
 * Picks the SLA that applies to a request and derives from it the request's priority list, holiday
 * list and weekly working hours, then uses these to compute SLA deadlines. Get tries the request's
 * place, branch and company before the cached default SLA. Priorities reads per-category SLAUses
 * and SLAValues rows and falls back to base or global priorities. GetBussinessDays and GetHolidays
 * supply the inputs that Add_hours_to_time_hdn walks day by day to reach a timestamp in seconds,
 * which SetSlaTime turns into a DateTime shown in a form cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using ValroRo;

namespace Prilatix
{
    public static class SlaManager
    {
        /// <summary>
        /// Cached once a query finds a row with default_sla = 1. With no such row the [0] index
        /// throws, null is returned and nothing is cached, so the query runs again on the next
        /// read.
        /// </summary>
        static SLA _default;
        public static SLA Default
        {
            get
            {
                try
                {
                    if (_default == null)
                    {
                        _default = PrilatixRepository.Query<SLA>("SELECT * FROM SLA WHERE default_sla = ? ", 1)[0];
                    }
                    return _default;
                }
                catch
                {
                    return null;
                }
            }
        }
        public static SLA Get(Request request)
        {
            // Lookup order is place, branch, company, then default; a level whose sla_id points to
            // a missing SLA falls through. Example: a place with sla_id 0 and a branch with sla_id
            // 7 whose row exists give SLA 7.
            if (request.place_id > 0)
            {
                var place = PrilatixRepository.GetItem<CmdbCi>(request.place_id);
                if (place != null && place.sla_id > 0)
                {
                    var _sla = PrilatixRepository.GetItem<SLA>(place.sla_id);
                    if (_sla != null)
                    {
                        return _sla;
                    }
                }
            }
            if (request.branch_id > 0)
            {
                var branch = PrilatixRepository.GetItem<CmdbCi>(request.branch_id);
                if (branch != null && branch.sla_id > 0)
                {
                    var _sla = PrilatixRepository.GetItem<SLA>(branch.sla_id);
                    if (_sla != null)
                    {
                        return _sla;
                    }
                }
            }


            if (request.id_company > 0)
            {
                var _company = PrilatixRepository.GetItem<Company>(request.id_company);
                if (_company != null && _company.sla_id > 0)
                {
                    var _sla = PrilatixRepository.GetItem<SLA>(_company.sla_id);
                    if (_sla != null)
                    {
                        return _sla;
                    }
                }
            }

            return SlaManager.Default;
        }



        //Get Priority object (icon, name ...) from Enum
        public static InovaObject PriorityFromEnum(List<InovaObject> enums, int _id)
        {
            // Returns the matching entry of the passed list itself, after setting its ImagePath
            // from the id, so the caller's list is changed too; returns null if nothing matches or
            // the list is null.
            if (enums == null)
            {
                return null;
            }

            foreach (var _e in enums)
            {
                if ((int)_e.id == _id)
                {
                    _e.ImagePath = "RenlaVio.Resources.priorities." + _e.id?.ToString() + ".png";
                    return _e;
                }
            }
            return null;
        }



        public static List<InovaObject> Priorities(int sla_id, Request request)
        {
            //Get Sla time enums in relation to SLA, cat_type_id, cat_area_id 
            //If enum is not set, use lower level (inherit)

            int cat_type = request.cat_type_id;

            // A second-level area wins over the first-level one: cat_area_id 4 with
            // cat_area_2nd_id 9 looks up area 9.
            int cat_area = request.cat_area_2nd_id > 0 ? request.cat_area_2nd_id : request.cat_area_id;

            return Priorities(sla_id, cat_type, cat_area);
        }

        public static List<InovaObject> Priorities(int sla_id, int cat_type, int cat_area)
        {
            //0 - use all priorities
            //1 - use base sla - follow order from base sla
            //2 - use limited list, collects values from defined priorities
            if (cat_type + cat_area > 0) //ne dirati, inace vraca defaulte u situaciji kada je cat island kategorija
            {
                // Only when a category is given: a matching SLAUses row with use_type 0 returns
                // the global list, and 1 returns this SLA's base list. Any other use_type, or no
                // row, goes on to the explicit SLAValues rows below.
                var use_schema = PrilatixRepository.Query<SLAUses>("SELECT * FROM SLAUses WHERE sla_id = ? AND cat_type_id = ? AND cat_area_id = ? ", sla_id, cat_type, cat_area);
                if (use_schema != null && use_schema.Count > 0)
                {
                    switch (use_schema[0].use_type)
                    {
                        case 0:
                            return  SlaManager.GlobalPriorities();
                        case 1:
                            return SlaManager.BasePriorities(sla_id);
                    }
                }


            }

            var values = new List<InovaObject>();

            var priority_values = PrilatixRepository.Query<SLAValues>("SELECT * FROM SLAValues WHERE sla_id = ? AND cat_type_id = ? AND cat_area_id = ? ", sla_id, cat_type, cat_area);
            if (priority_values == null || priority_values.Count == 0)
            {
                // With no explicit rows, a category lookup falls back to the SLA's base list,
                // while the base lookup itself (0, 0) returns the empty list, which ends the
                // BasePriorities to Priorities chain.
                return cat_type + cat_area > 0 ? SlaManager.BasePriorities(sla_id) : values;
            }

            var priorities = EnumManager.RequestPriorities(-1, true); //vraca imena za sve sla, da se prilagode specificankom sla_id - > override


            foreach (var pv in priority_values)
            {
                // SLAValues rows whose priority id has no entry in the global enum list are
                // dropped. Each kept entry copies the name, icon and the enum's settings, and
                // takes its assign, close, response and update values from this SLA row. The enum
                // entry's customFields must be a Dictionary<object, object> holding a settings
                // key.
                var priority = PriorityFromEnum(priorities, pv.priority_id);
                if (priority != null)
                {
                    values.Add(new InovaObject()
                    {
                        id = pv.priority_id,
                        value = priority.value,
                        ImagePath = priority.ImagePath,
                        customFields = new Dictionary<object, object>(){
                                {"settings", (priority.customFields as Dictionary< object,object>)["settings"]},
                                {"assign_type", pv.assign_type},
                                {"assign_value", pv.assign_value},
                                {"close_as_type", pv.close_as_type},
                                {"close_as_value", pv.close_as_value},
                                {"close_type", pv.close_type},
                                {"close_value", pv.close_value},
                                {"response_type", pv.response_type},
                                {"response_value", pv.response_value},
                                {"update_type", pv.update_type},
                            }
                    });
                }
            }

            return values;

        }

        public static List<InovaObject> BasePriorities(int sla_id)
        {
            var sla = PrilatixRepository.GetItem<SLA>(sla_id);
            // An SLA with neither priority_default nor default_sla inherits the global list; any
            // other SLA uses its own rows stored with category 0, 0.
            if (sla != null && !sla.priority_default && !sla.default_sla)
            {
                return SlaManager.GlobalPriorities();
                //SLA = inherit, isti kao default
            }
            return Priorities(sla_id, 0, 0);
        }

        public static List<InovaObject> GlobalPriorities()
        {
            // Default is queried with default_sla = 1, so for it BasePriorities skips the
            // inheriting branch and reads its own 0, 0 rows instead of coming back here.
            return SlaManager.BasePriorities(SlaManager.Default.id);
        }


        public static List<string> GetHolidays(Request request)
        {
            var sla = SlaManager.Get(request);

            List<string> holidays;
            // The request's SLA supplies its own holidays only when holiday_custom is set and its
            // list is non-empty; otherwise the default SLA's list is used, and an empty one gives
            // an empty result.
            if (sla.holiday_custom && !string.IsNullOrEmpty(sla.holidays))
            {
                try
                {
                    holidays = JsonConvert.DeserializeObject<List<string>>(sla.holidays);
                }
                catch
                {
                    // Fallback for a list stored as a quoted, escaped JSON string: backslashes are
                    // removed and the outer quotes trimmed, so the stored text "[\"x\"]" becomes
                    // ["x"] before it is parsed again.
                    holidays = JsonConvert.DeserializeObject<List<string>>(sla.holidays.Replace("\\", "").Trim('"'));
                }
            }
            else
            {
                if (string.IsNullOrEmpty(SlaManager.Default.holidays))
                {
                    return new List<string>();
                }
                else
                {
                    try
                    {
                        holidays = JsonConvert.DeserializeObject<List<string>>(SlaManager.Default.holidays);
                    }
                    catch
                    {
                        holidays = JsonConvert.DeserializeObject<List<string>>(SlaManager.Default.holidays.Replace("\\", "").Trim('"'));
                    }
                }
            }
            return holidays;
        }

        //Get Sunday - Saturday work time
        //limited 00:00 - 23:59
        public static List<BusinessDays> GetBussinessDays(Request request)
        {
            // The SLA's own operating_hours are used when operating_hour_default is set and the
            // text is non-empty; otherwise the default SLA's hours are used. No SLA, or null from
            // the JSON, gives null.
            List<BusinessDays> days;
            var sla = SlaManager.Get(request);
            if (sla == null)
            {
                return null;
            }
            if (sla.operating_hour_default && !string.IsNullOrEmpty(sla.operating_hours))
            {
                days = JsonConvert.DeserializeObject<List<BusinessDays>>(sla.operating_hours);
            }
            else
            {
                days = JsonConvert.DeserializeObject<List<BusinessDays>>(SlaManager.Default.operating_hours);
            }

            if (days == null)
            {
                return null;
            }

            //switching 23:59 - 24:00
            foreach (var day in days)
            {
                // Every from or to of 24:00 is changed to 23:59, keeping each bound below one full
                // day for the deadline walk, which reads bounds as seconds since midnight.
                foreach (var hour in day.hours)
                {
                    if (hour.from == "24:00")
                    {
                        hour.from = "23:59";
                    }
                    if (hour.to == "24:00")
                    {
                        hour.to = "23:59";
                    }
                }
            }

            return days;
        }

        public static DateTime? SetSlaTime(FormCell cell, DateTime datetime, int type, int value, List<BusinessDays> business_days, List<string> holidays)
        {
            DateTime? value_date = null;
            long ts;


            // A result of 0 (value 0) leaves the cell untouched and returns null. Otherwise the
            // timestamp becomes a DateTime one second later, which is stored as the cell's data
            // and reloaded into the view once the cell is initialised.
            ts = SlaManager.Add_hours_to_time_hdn(datetime, type, value, business_days, holidays);
            if (ts != 0)
            {
                value_date = DateTimeHelper.UnixTimeStampToDateTime(ts);
                value_date = value_date.Value.AddSeconds(1);
                cell.View.Data = value_date;
                if (cell.Inited)
                {
                    cell.View.LoadData();
                }
            }
            return value_date;
        }



        /// <summary>
        /// Computes a deadline as a timestamp in seconds by walking business_days one day at a time
        /// from the start's weekday, cycling through the list. Types 1 and 5 add value hours or
        /// minutes of working time; 2 counts value working days; 3 ends at the close of a later
        /// working day; 4 ends at the midnight after it. Holidays and days whose checked flag is
        /// off are not counted. value 0 returns 0, and any other type returns the start timestamp.
        /// </summary>
        public static long Add_hours_to_time_hdn(DateTime datetime, int type, int value, List<SlaManager.BusinessDays> business_days, List<string> holidays)
        {
            //d.m, d.m., d.m.YYYY
            //[1] => "10.7.**2020**",
            //[2] => "10.7.",
            //[3] => "10.7",

            if (value == 0)
            {
                return 0;
            }

            // Identity table: days_enabled[j] equals j, so the entry test below matches the list
            // position equal to the start's weekday.
            var days_enabled = new List<int>() { 0, 1, 2, 3, 4, 5, 6 };

            int first;
            // business_days is ordered Sunday first. The walk starts at list position DayOfWeek,
            // so Sunday starts at the first entry.
            int j = (int)datetime.DayOfWeek;

            double startTime_sek, dif_startTime_sek;
            long datetime_milisek;

            TimeSpan _time;

            startTime_sek = datetime.TimeOfDay.TotalSeconds;
            // Despite its name this holds seconds: whole days are added to the derived values as
            // 86400.
            datetime_milisek = DateTimeHelper.ConvertToTimestamp(datetime);
            switch (type)
            {
                case 1:
                case 5: // 5 minute
                    // dif_startTime_sek is the start of the day being walked, as a timestamp, and
                    // startTime_sek is the earliest second of that day still usable.
                    dif_startTime_sek = datetime_milisek - startTime_sek;
                    // Remaining working time in seconds: value 2 gives 7200 with type 1 and 120
                    // with type 5.
                    int endHours_sec = value * (type == 5 ? 60 : 3600);

                    // previous and errors guard against a schedule with no usable time. On every
                    // 20th pass over the list, if the remaining time did not change during the
                    // last pass, the loop stops and the start timestamp is returned unchanged.
                    int previous = endHours_sec;
                    int errors = 0;

                    while (true)
                    {
                        first = -1;
                        foreach (SlaManager.BusinessDays current_day in business_days)
                        {
                            first++;
                            // On the first pass, entries before the start weekday are skipped;
                            // once one matches, j becomes -1, and every later entry, as well as
                            // every entry of later passes, is walked in order.
                            if ((j == -1 || days_enabled[j] == first))
                            { //ako je 0, od danas pocinjemo brojati da se uopce nece ni ulaziti u if provjere -> pocinjemo od - 1

                                j = -1;

                                bool holiday = false;
                                // The offset works out to whole days since the start, so _day is
                                // the walked day's date. It is printed in the three formats a
                                // holiday entry may use, so a day-month entry matches every year
                                // and an entry with a year matches only that year.
                                DateTime _day = datetime.AddSeconds(dif_startTime_sek + datetime.TimeOfDay.TotalSeconds - datetime_milisek);
                                string _date1 = _day.ToString("d.M");
                                string _date2 = _day.ToString("d.M.");
                                string _date3 = _day.ToString("d.M.yyyy");
                                if (holidays != null)
                                {
                                    foreach (string hol in holidays)
                                    {
                                        if (_date1 == hol || _date2 == hol || _date3 == hol)
                                        {
                                            holiday = true;
                                        }
                                    }
                                }

                                if (!holiday)
                                {

                                    double diff;
                                    foreach (SlaManager.BusinessDays.Hour hour in current_day.hours)
                                    {
                                        _time = TimeSpan.Parse(hour.to);
                                        double to = _time.TotalSeconds;
                                        _time = TimeSpan.Parse(hour.from);
                                        double from = _time.TotalSeconds;

                                        if (to < startTime_sek) // ako je vrijeme hdn kraj prosla da ne radi nista
                                            continue;

                                        if (from < startTime_sek) // ako je vrijeme od hdn vec proslo
                                        {
                                            diff = to - startTime_sek;
                                        }
                                        else
                                        {
                                            diff = to - from;
                                        }

                                        // Example: a start at 14:00 with range 08:00-16:00 and 4
                                        // hours due: 2 hours fit, so 2 remain and the search
                                        // continues after 16:00.
                                        if (diff < endHours_sec)  // ako nije dovoljan
                                        {
                                            startTime_sek = to;
                                            endHours_sec = endHours_sec - (int)diff;
                                        }
                                        else
                                        {

                                            // The deadline cannot land on a day whose checked flag
                                            // is off; that range is skipped.
                                            if (!current_day._checked)  // if not checked - ignore .. counts
                                            {
                                                continue;
                                            }

                                            // Example: a start at 10:00 on a day with range
                                            // 08:00-16:00 and 2 hours due gives 12:00 that day.
                                            // Starting at 17:00 instead, the next day begins at 0,
                                            // the gap to 08:00 is added, and 3 hours due give
                                            // 11:00.
                                            startTime_sek = startTime_sek + endHours_sec + ((from - startTime_sek) >= 0 ? from - startTime_sek : 0); // racuna se i razlika ako je startTime_sek u nekoliko "hou_range-ova" u istom danu, zbog bug u formatu 
                                            datetime_milisek = (long)(dif_startTime_sek + startTime_sek);
                                            return datetime_milisek;
                                        }
                                    }
                                }

                                // idemo na idući dan
                                dif_startTime_sek = dif_startTime_sek + 86400;
                                // Each walked day, holiday or not, moves the day start forward one
                                // day and makes the whole next day usable.
                                startTime_sek = 0;
                            }
                        }
                        errors++;
                        if (errors % 20 == 0 && previous == endHours_sec)
                        {
                            break;
                        }

                        previous = endHours_sec;
                    }

                    break;
                case 2: // days
                    // The start day counts as one of the days, hence value + 1.
                    int days = value + 1;
                    double dif_startTime_sek2 = datetime_milisek - startTime_sek;

                    int d = days;
                    int errors2 = 0;
                    while (true)
                    {
                        first = -1;
                        foreach (SlaManager.BusinessDays current_day in business_days)
                        {
                            first++;
                            if ((j == -1 || days_enabled[j] == first))
                            {
                                //nadi prvi veci od 0 u listi od odredenog dana - ako su samo 00:00 - 00:00, to je samo na toj lokaciji samo pocetak
                                int maxTime_sec_from_day = 0;
                                // A day counts when it has at least one range, is not a holiday
                                // and is checked; maxTime_sec_from_day is its latest range end.
                                bool worked = false;
                                j = -1;
                                foreach (SlaManager.BusinessDays.Hour hour in current_day.hours)
                                {
                                    _time = TimeSpan.Parse(hour.to);
                                    double to = _time.TotalSeconds;
                                    _time = TimeSpan.Parse(hour.from);
                                    double from = _time.TotalSeconds;

                                    worked = true;
                                    if (maxTime_sec_from_day < to)
                                    {
                                        maxTime_sec_from_day = (int)to;
                                    }
                                }

                                if (worked)
                                {
                                    bool holiday = false;
                                    DateTime _day = datetime.AddSeconds(dif_startTime_sek2 + datetime.TimeOfDay.TotalSeconds - datetime_milisek);
                                    string _date1 = _day.ToString("d.M");
                                    string _date2 = _day.ToString("d.M.");
                                    string _date3 = _day.ToString("d.M.yyyy");
                                    if (holidays != null)
                                    {
                                        foreach (string hol in holidays)
                                        {
                                            if (_date1 == hol || _date2 == hol || _date3 == hol)
                                            {
                                                worked = false;
                                            }
                                        }
                                    }
                                }

                                if (worked && current_day._checked)
                                {
                                    if (days > 0)
                                    {
                                        days--;
                                        // The deadline keeps the start's time of day when the last
                                        // counted day is open that late. Example: a start at 10:00
                                        // on a working day, value 1, ranges 08:00-16:00: the start
                                        // day and the next working day are counted, giving 10:00
                                        // on that next day.
                                        if (days == 0 && maxTime_sec_from_day >= startTime_sek)
                                        {
                                            return (long)(dif_startTime_sek2 + startTime_sek);
                                        }
                                    }
                                    else
                                    {
                                        // When the last counted day closed before the start's time
                                        // of day, the next counting day is used from the start of
                                        // its first range. With every day working, a start at
                                        // 18:00 with value 1 gives 08:00 two days on. This needs
                                        // hours[0], which a counted day always has.
                                        _time = TimeSpan.Parse(current_day.hours[0].from);
                                        var add = _time.TotalSeconds;
                                        dif_startTime_sek2 = dif_startTime_sek2 + add;
                                        return (long)dif_startTime_sek2;
                                    }
                                }

                                // idemo na idući dan
                                dif_startTime_sek2 = dif_startTime_sek2 + 86400;
                            }
                        }

                        // Same no-progress guard as above, except that on stopping the result is
                        // the day start reached by the walk rather than the original start.
                        errors2++;
                        if (errors2 % 20 == 0 && d == days)
                        {
                            datetime_milisek = (long)dif_startTime_sek2;
                            break;
                        }

                        d = days;
                    }
                    break;
                case 3: //do next work hour
                    // The start day is counted whether it is a working day or not. After it, each
                    // working, checked, non-holiday day counts down, and the one that reaches zero
                    // ends the walk at its latest range end. Example: value 1 with ranges
                    // 08:00-16:00 ends at 16:00 on the next working day.
                    int hour_curr = value + 1;
                    bool first_time_next_work = true;
                    double startTime_sek3 = Convert.ToInt64(datetime_milisek) - startTime_sek;

                    int h = hour_curr;
                    int errors3 = 0;
                    int top = 0;
                    while (true)
                    {
                        first = -1;
                        foreach (SlaManager.BusinessDays current_day in business_days)
                        {
                            first++;
                            if ((j == -1 || days_enabled[j] == first))
                            {
                                //nadi prvi veci od 0 u listi od odredenog dana - ako su samo 00:00 - 00:00, to je samo na toj lokaciji samo pocetak
                                top = 0;
                                bool worked = false;
                                j = -1;
                                foreach (SlaManager.BusinessDays.Hour hour in current_day.hours)
                                {
                                    _time = TimeSpan.Parse(hour.to);
                                    double to = _time.TotalSeconds;

                                    worked = true;
                                    if (top < to)
                                    {
                                        top = (int)to;
                                    }
                                }


                                if (worked)
                                {
                                    DateTime _day = datetime.AddSeconds(startTime_sek3 + datetime.TimeOfDay.TotalSeconds - datetime_milisek);
                                    string _date1 = _day.ToString("d.M");
                                    string _date2 = _day.ToString("d.M.");
                                    string _date3 = _day.ToString("d.M.yyyy");
                                    if (holidays != null)
                                    {
                                        foreach (string hol in holidays)
                                        {
                                            if (_date1 == hol || _date2 == hol || _date3 == hol)
                                            {
                                                worked = false;
                                            }
                                        }
                                    }
                                }

                                if (worked && current_day._checked)  // if not checked - ignore .. counts
                                {
                                    hour_curr--;
                                    if (hour_curr < 1 && !first_time_next_work)
                                    {
                                        startTime_sek3 = startTime_sek3 + top;
                                        return (long)startTime_sek3;
                                    }
                                }
                                else if (first_time_next_work)
                                {
                                    hour_curr--;
                                }

                                first_time_next_work = false;

                                // next day
                                startTime_sek3 = startTime_sek3 + 86400;
                            }
                        }

                        errors3++;
                        if (errors3 % 20 == 0 && h == hour_curr)
                        {
                            datetime_milisek = (long)startTime_sek3;
                            break;
                        }

                        h = hour_curr;
                    }
                    break;
                case 4: //work days
                    // Counts like the case above, but the result is the midnight after the last
                    // counted day: value 1 from any start gives the midnight that ends the next
                    // working day.
                    int work_days = value + 1;
                    bool first_time_nwd = true;
                    double startTime_sek4 = Convert.ToInt64(datetime_milisek) - startTime_sek;

                    int x = work_days;
                    int errors4 = 0;
                    int work_days_curr = 0;

                    while (true)
                    {
                        first = -1;
                        foreach (SlaManager.BusinessDays current_day in business_days)
                        {
                            first++;
                            if ((j == -1 || days_enabled[j] == first))
                            {
                                //nadi prvi veci od 0 u listi od odredenog dana - ako su samo 00:00 - 00:00, to je samo na toj lokaciji samo pocetak
                                work_days_curr = 0;
                                bool worked = false;
                                j = -1;
                                foreach (SlaManager.BusinessDays.Hour hour in current_day.hours)
                                {
                                    _time = TimeSpan.Parse(hour.to);
                                    double to = _time.TotalSeconds;

                                    worked = true;
                                    if (work_days_curr < to)
                                    {
                                        work_days_curr = (int)to;
                                    }
                                }


                                if (worked)
                                {
                                    DateTime _day = datetime.AddSeconds(startTime_sek4 + datetime.TimeOfDay.TotalSeconds - datetime_milisek);
                                    string _date1 = _day.ToString("d.M");
                                    string _date2 = _day.ToString("d.M.");
                                    string _date3 = _day.ToString("d.M.yyyy");
                                    if (holidays != null)
                                    {
                                        foreach (string hol in holidays)
                                        {
                                            if (_date1 == hol || _date2 == hol || _date3 == hol)
                                            {
                                                worked = false;
                                            }
                                        }
                                    }
                                }

                                if (worked && current_day._checked)
                                {
                                    work_days--;
                                    if (work_days < 1 && !first_time_nwd)
                                    {
                                        startTime_sek4 = startTime_sek4 + 86400;
                                        return (long)startTime_sek4;
                                    }
                                }
                                else if (first_time_nwd)
                                {
                                    work_days--;
                                }

                                first_time_nwd = false;

                                // next day
                                startTime_sek4 = startTime_sek4 + 86400;
                            }
                        }

                        errors4++;
                        if (errors4 % 20 == 0 && x == work_days)
                        {
                            datetime_milisek = (long)startTime_sek4;
                            break;
                        }

                        x = work_days;
                    }
                    break;
            }

            // Reached after a no-progress break or for an unknown type; cases 1 and 5 leave this
            // at the start timestamp.
            return datetime_milisek;
        }

        /// <summary>
        /// Shape of one weekday entry in the operating hours JSON. The JSON key checked maps to
        /// _checked, and each hour's from and to are time-of-day strings that TimeSpan.Parse reads,
        /// such as 08:00.
        /// </summary>
        public class BusinessDays
        {
            [JsonProperty("checked")]
            public bool _checked { get; set; }
            public bool wholeday { get; set; }
            public List<Hour> hours { get; set; }

            public class Hour
            {
                public string from { get; set; }
                public string to { get; set; }
            }
        }


    }
}
