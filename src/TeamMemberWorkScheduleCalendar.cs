/*
 * Answers scheduling questions for one team member, keyed by Email: whether a day or range is
 * assigned, overallocated, a holiday, personal time off, or non-working on a calendar. SetProjects
 * filters the projects' assignments down to this member and must run first; until then every
 * assignment query sees an empty array. Holiday and time-off queries read global holidays and the
 * member's options through Global. GetHolidayDate turns their stored date strings into dates, and
 * YearlyOccurs repeats yearly entries across years. Calendars and localized text come from the
 * project file the host supplies through TeamSchedulingAppInterop, whose static delegates give
 * empty answers until the host replaces them.
 */
using Velvario.GlobalTemplate.Standard;
using Velvario.MPPPCL.Mpp;
using Velvario.MPPPCL.src.support.Tracking;
using Velvario.MPPPCL.Support.Collections;
using Velvario.TeamScheduling.API;
using Velvario.TeamScheduling.API.Models;
using Velvario.TeamScheduling.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UPSClient_PCL.Models.TemplateOptions;
namespace Velvario.TeamScheduling
{
    /// <summary>
    /// Holds one member's assignments and derives day statuses, overlap checks and readable detail
    /// text from them, from holidays, from time-offs and from the member's calendar.
    /// </summary>
    public class TeamMemberWorkScheduleCalendar
    {
        /// <summary>
        /// Used as an exact match in SetProjects and as the key for personal time-offs;
        /// GetResourceCalendar compares it against lowercased resource emails, so a mixed-case
        /// value finds no resource there and falls back to the project calendar.
        /// </summary>
        public string Email;
        /// <summary>
        /// Starts empty rather than null so every query works before SetProjects is called, simply
        /// finding no assignments.
        /// </summary>
        AssignmentInfo[] m_Assignments = new AssignmentInfo[0];

        public TeamMemberWorkScheduleCalendar()
        {
        }

        /// <summary>
        /// Builds a rollup of this member's scheduled assignments and returns null when no resource
        /// is given.
        /// </summary>
        public AssignmentsRollup GetAssignmentsRollup(Resource teamMemberResource)
        {
            if (teamMemberResource == null) return null;
            var assignmentsRollup =
                new AssignmentsRollup(teamMemberResource, 0, true);
            assignmentsRollup.Scheduled = new List<ResourceAssignment>();
            assignmentsRollup.Unscheduled = new ArrayList();
            // Each AssignmentInfo is wrapped in a ResourceAssignment for the given resource, and
            // Tag keeps the original so callers can get back to it.
            foreach (ResourceAssignment result in
                m_Assignments.Select(assignment =>
                                    new ResourceAssignment(teamMemberResource, assignment.StartDate, assignment.FinishDate)
                                    {
                                        Tag = assignment
                                    }))
            {
                // Unscheduled results go into neither list; they are dropped, which is why
                // RowsUnscheduled is set to 0 below.
                if (result.IsUnscheduled == false)
                {
                    assignmentsRollup.Scheduled.Add(result);
                    // Only the date part is kept, so the earliest start and latest finish are
                    // whole days.
                    if (result.Start.Date < assignmentsRollup.EarliestStart)
                    {
                        assignmentsRollup.EarliestStart = result.Start.Date;
                    }
                    if (result.Finish.Date > assignmentsRollup.LatestFinish)
                    {
                        assignmentsRollup.LatestFinish = result.Finish.Date;
                    }
                }
            }
            // These calls run only after the Scheduled list and the date bounds are complete.
            assignmentsRollup.ConcatScheduled();
            assignmentsRollup.RowsUnscheduled = 0;
            assignmentsRollup.CalculateRows();
            return assignmentsRollup;
        }

        /// <summary>
        /// Adds up the Peak of every assignment whose dates touch the range and reports
        /// overallocation when the total exceeds 1.0; the out array is never null.
        /// </summary>
        public bool IsOverallocated(DateTime start, DateTime finish, out AssignmentInfo[] overlappedAssignments)
        {
            // IntervalsOverlap includes endpoints, so an assignment finishing exactly at start
            // still counts.
            var overlaps =
                m_Assignments.Where(assignment =>
                                    IntervalsOverlap(start, finish, assignment.StartDate, assignment.FinishDate))
                    .ToArray();
            if (overlaps.Length == 0)
            {
                overlappedAssignments = new AssignmentInfo[0];
                return false;
            }
            // The peaks are summed whether or not the assignments overlap each other; two peaks of
            // 0.5 total 1.0 and pass, while 0.6 and 0.5 total 1.1 and are overallocated.
            bool isOverallocated = overlaps.Sum(assignment => assignment.Peak) > 1.0;
            // When the total stays at or below 1.0, the caller gets an empty array even though
            // some assignments touched the range.
            overlappedAssignments = isOverallocated ? overlaps : new AssignmentInfo[0];
            return isOverallocated;
        }

        /// <summary>
        /// Returns every global holiday and personal time-off that touches the range at all, unlike
        /// IsInTimeOff, which needs an entry covering the whole range.
        /// </summary>
        public bool IsOverlappingTimeOffHoliday(DateTime start, DateTime finish, out Holiday[] overlappingTimeOffs)
        {
            var overlappingHolidays =
                Global.GetGlobalHolidays()
                .Where(holiday =>
                       {
                           // Yearly holidays take their start year from the range start and their
                           // finish year from the range finish. For a range from 2023-12-30 to
                           // 2024-01-02, a yearly holiday from 12-31 to 01-01 becomes 2023-12-31
                           // to 2024-01-01 23:59:59. YearlyOccurs then tests each year's occurrence.
                           DateTime holidayStart = GetHolidayDate(
                               holiday.StartDate,
                               holiday.Yearly,
                               start.Year,
                               isFinishDate: false);
                           DateTime holidayFinish = GetHolidayDate(
                               holiday.EndDate,
                               holiday.Yearly,
                               finish.Year,
                               isFinishDate: true);
                           return YearlyOccurs(holiday.Yearly, holidayStart, holidayFinish,
                               (s, f) => IntervalsOverlap(start, finish, s, f));
                       }).ToArray();

            // Time-offs are compared against the range's dates only, so a range ending 2024-03-05
            // 15:00 is tested up to 2024-03-05 00:00; that still touches a time-off starting that
            // day because the overlap test is inclusive.
            Holiday[] personalTimeOffs = Global.GetResourceOptions(
                    this.Email)
                .TimeOff.Where(timeOff =>
                       YearlyOccurs(
                           timeOff.Yearly,
                           GetHolidayDate(timeOff.StartDate, timeOff.Yearly, start.Year, isFinishDate: false),
                           GetHolidayDate(timeOff.EndDate, timeOff.Yearly, finish.Year, isFinishDate: true),
                           (s, f) => IntervalsOverlap(start.Date, finish.Date, s, f))
                     )
                    .ToArray();

            // Global holidays come first in the result, followed by personal time-offs.
            Holiday[] overlaps = overlappingHolidays.Concat(personalTimeOffs).ToArray();
            overlappingTimeOffs = overlaps;
            return overlaps.Length > 0;
        }

        /// <summary>
        /// On equal values the first argument is returned; MinDate below does the same.
        /// </summary>
        private static DateTime MaxDate(DateTime a, DateTime b)
        {
            return b > a ? b : a;
        }

        private static DateTime MinDate(DateTime a, DateTime b)
        {
            return b < a ? b : a;
        }

        /// <summary>
        /// Returns the array the class holds, not a copy.
        /// </summary>
        public AssignmentInfo[] GetAllAssignments()
        {
            return m_Assignments;
        }

        /// <summary>
        /// A plain start and finish pair used for overallocation intervals.
        /// </summary>
        public class DateRange
        {
            public DateTime Start { get; set; }
            public DateTime Finish { get; set; }
        }

        /// <summary>
        /// Compares every pair of assignments once and returns the shared span of each pair whose
        /// peaks together exceed 1.0.
        /// </summary>
        public DateRange[] GetOverallocationIntervals()
        {
            var intervals = new List<DateRange>();
            for (int i = 0; i < m_Assignments.Length; ++i)
            {
                var currentAssignment = m_Assignments[i];
                // Skip(i + 1) visits each pair once. The strict < tests mean assignments that only
                // touch end to start do not count, unlike IntervalsOverlap.
                var overlaps = m_Assignments.Skip(i + 1)
                    .Where(assn => (currentAssignment.StartDate < assn.FinishDate)
                                         && (assn.StartDate < currentAssignment.FinishDate)
                                         && ((currentAssignment.Peak + assn.Peak) > 1.0));
                foreach (var assn in overlaps)
                {
                    // The span is the later start to the earlier finish: 03-01..03-10 at 0.6 and
                    // 03-05..03-15 at 0.5 give 03-05..03-10. Spans from different pairs are not
                    // merged, and three assignments whose peaks only exceed 1.0 together produce
                    // nothing.
                    intervals.Add(new DateRange()
                    {
                        Start = MaxDate(currentAssignment.StartDate, assn.StartDate),
                        Finish = MinDate(currentAssignment.FinishDate, assn.FinishDate)
                    });
                }
            }
            return intervals.ToArray();
        }

        /// <summary>
        /// True only when a single holiday or time-off covers the whole range; holidays are checked
        /// first, and time-offs are read only if none is found.
        /// </summary>
        public bool IsInTimeOff(DateTime start, DateTime finish)
        {
            Holiday[] holidays = GetHolidays(start, finish);
            if (holidays.Length > 0) return true;
            Holiday[] timeoffs = GetTimeOffs(start, finish);
            if (timeoffs.Length > 0) return true;
            return false;
        }

        /// <summary>
        /// Picks one status for the day in fixed priority: non-working on the calendar, then
        /// assignments, then global holidays, then personal time-off, and otherwise free. details
        /// is always set to the text for the status returned.
        /// </summary>
        public DayStatusValues GetDayStatus(DateTime day, out string details)
        {
            {
                // Null when the host supplies no project file, in which case the calendar checks
                // are skipped.
                var calendar = GetResourceCalendar();
                MPXCalendarException exception = null;
                MPXCalendarWorkWeek workWeek = null;
                // Stays -1 when there is no calendar; it is only read again when a calendar
                // exists.
                int statusBasedOnCalendar = -1;
                if (calendar != null)
                {
                    statusBasedOnCalendar = calendar.GetWorkingStatus(day, ref exception, ref workWeek);
                    // Only the three non-working statuses return here; working statuses fall
                    // through and are reused for the free-day details at the end.
                    switch (statusBasedOnCalendar)
                    {
                        case MPXCalendar.NonWorking:
                        case MPXCalendar.NonDefaultWorkWeek:
                        case MPXCalendar.ExceptionNonWorking:
                            details = GetNonWorkingTimeDetails(calendar, day, statusBasedOnCalendar, exception, workWeek);
                            return DayStatusValues.NonWorking;
                    } // switch
                } // if calendar != null

                {
                    // Assignment dates are cut to midnight and the day runs to 23:59:59, so an
                    // assignment finishing 03-05 10:00 becomes 03-05 00:00 and still matches day
                    // 03-05.
                    var assignments = m_Assignments.Where(assignment =>
                               IntervalsOverlap(day.Date, day.Date.AddDays(1).AddSeconds(-1), assignment.StartDate.Date,
                                                 assignment.FinishDate.Date))
                                    .ToArray();

                    if (assignments.Length > 0)
                    {
                        details = GetAssignedDetails(assignments);

                        // Same rule as IsOverallocated: the day's peaks must total more than 1.
                        bool isOverallocated = assignments.Sum(assignment => assignment.Peak) > 1;
                        return isOverallocated ? DayStatusValues.Overallocated : DayStatusValues.Assigned;
                    }
                }

                {
                    // Global holidays are checked before personal time-offs, so a day that is both
                    // shows only the holiday.
                    Holiday[] holidays = GetHolidays(day);
                    if (holidays.Length > 0)
                    {
                        details = GetHolidayDetails(holidays);
                        return DayStatusValues.TimeOff;
                    }
                }

                {
                    Holiday[] timeOffs = GetTimeOffs(day);
                    if (timeOffs.Length > 0)
                    {
                        details = GetTimeOffDetails(timeOffs);
                        return DayStatusValues.TimeOff;
                    }
                }
                // Without a calendar there are no working hours to describe, so a free day gets
                // empty details.
                if (calendar == null)
                {
                    details = string.Empty;
                }
                else
                {
                    details = GetWorkingTimeDetails(calendar, day, statusBasedOnCalendar, exception, workWeek);
                }
                return DayStatusValues.Free;
            }
        }

        /// <summary>
        /// Lists the projects of the given assignments, each followed by its indented task names,
        /// looking both up in TeamWorkSchedule.
        /// </summary>
        private string GetAssignedDetails(AssignmentInfo[] assignmentInfo)
        {
            var detailsBuilder = new StringBuilder();
            // Any lookup failure is logged, and the text built up to that point is still returned.
            try
            {
                // Groups keep the order in which each project first appears among the assignments.
                var projectList = assignmentInfo.GroupBy(assignment => TeamWorkSchedule.Instance.GetTaskById(assignment.TeamTaskId).TeamProjectId);

                foreach (var projectGroup in projectList)
                {
                    var projectInfo = TeamWorkSchedule.Instance.GetProjectById(projectGroup.Key);
                    detailsBuilder.AppendLine(projectInfo.Name);

                    foreach (var assignment in projectGroup)
                    {
                        var taskInfo = TeamWorkSchedule.Instance.GetTaskById(assignment.TeamTaskId);
                        detailsBuilder.AppendLine(string.Format("    {0}", taskInfo.Name));
                    }
                }
            }
            catch (Exception ex)
            {
                Tracking.WriteLocalLogError(ex, null);
            }
            return detailsBuilder.ToString();
        }

        /// <summary>
        /// Writes one indented line per holiday with the name first, then the start and end strings
        /// as stored, so a yearly holiday shows its stored year.
        /// </summary>
        private static String GetHolidayDetails(Holiday[] holidays)
        {
            var detailsBuilder = new StringBuilder();
            foreach (string detail in
                    holidays.Select(holiday =>
                         string.Format("'{2}' holiday ({0} - {1})", holiday.StartDate, holiday.EndDate, holiday.Name)))
            {
                detailsBuilder.AppendLine("    " + detail);
            }
            return detailsBuilder.ToString();
        }

        /// <summary>
        /// Same layout as the holiday text, labelled as time-off.
        /// </summary>
        private static string GetTimeOffDetails(Holiday[] timeOffs)
        {
            var detailsBuilder = new StringBuilder();
            foreach (string detail in
                    timeOffs.Select(timeOff =>
                         string.Format("'{2}' time-off ({0} - {1})", timeOff.StartDate, timeOff.EndDate, timeOff.Name)))
            {
                detailsBuilder.AppendLine("    " + detail);
            }
            return detailsBuilder.ToString();
        }

        /// <summary>
        /// Explains why a day is non-working: the calendar's default work week, a calendar
        /// exception, or a non-default work week, using localized templates from the project file.
        /// </summary>
        private static String GetNonWorkingTimeDetails(MPXCalendar calendar, DateTime day,
                                                       int statusBasedOnCalendar, MPXCalendarException exception = null,
                                                       MPXCalendarWorkWeek workWeek = null)
        {
            var detailsBuilder = new StringBuilder();
            {
                switch (statusBasedOnCalendar)
                {
                    case MPXCalendar.NonWorking:
                        detailsBuilder.Append("    " + string.Format(TeamSchedulingAppInterop.GetProjectFile()
                                              .Lang.ValueForKey("kDefaultWorkWeekOnCalendar"), calendar.Name));
                        break;
                    case MPXCalendar.ExceptionNonWorking:
                        // Names the calendar that owns the exception, or the given calendar when
                        // no exception came back.
                        detailsBuilder.Append("    " + string.Format(TeamSchedulingAppInterop.GetProjectFile()
                                              .Lang.ValueForKey("kExceptionXOnCalendarY"),
                                              exception == null ? string.Empty : exception.Name,
                                              exception != null ? ((MPXCalendarHours)exception).ParentCalendar.Name : calendar.Name));
                        break;
                    case MPXCalendar.NonDefaultWorkWeek:
                        detailsBuilder.Append("    " + string.Format(TeamSchedulingAppInterop.GetProjectFile()
                                              .Lang.ValueForKey("kNonDefaultWorkWeekOnCalendar"), workWeek.Name,
                                              workWeek.GetCalendarName()));
                        break;
                }
                return detailsBuilder.ToString();
            }
        }

        /// <summary>
        /// Lists the day's working hour ranges and then the source those hours come from.
        /// </summary>
        private string GetWorkingTimeDetails(MPXCalendar calendar, DateTime day,
                                             int statusBasedOnCalendar, MPXCalendarException exception = null,
                                             MPXCalendarWorkWeek workWeek = null)
        {
            var detailsBuilder = new StringBuilder();
            {
                {
                    // working hours
                    // • 5:00 PM-10:00 PM
                    // based on:
                    //   default work week of calendar 'Calendar A' OR
                    //   exception 'Exception A' of calendar 'Calendar A' OR
                    //   non-default work week 'Work Week A' of calendar 'Calendar A'
                    string toStr =
TeamSchedulingAppInterop.GetProjectFile().Lang.ValueForKey("kChangeWorkingTime_To");
                    // The first hour range is always written; the second and third only when their
                    // intervals are above zero.
                    var hoursForDay = calendar.getCalHours(day);
                    detailsBuilder.AppendLine(string.Format(
                        "    • {0} {1} {2}",
                        hoursForDay.FromTime1.ToString(DateTimeFormatInfo.CurrentInfo.ShortTimePattern),
                        toStr,
                        hoursForDay.ToTime1.ToString(DateTimeFormatInfo.CurrentInfo.ShortTimePattern)));
                    if (hoursForDay.Interval2 > 0)
                    {
                        detailsBuilder.AppendLine(string.Format(
                            "    • {0} {1} {2}",
                            hoursForDay.FromTime2.ToString(DateTimeFormatInfo.CurrentInfo.ShortTimePattern),
                            toStr,
                            hoursForDay.ToTime2.ToString(DateTimeFormatInfo.CurrentInfo.ShortTimePattern)));
                    }
                    if (hoursForDay.Interval3 > 0)
                    {
                        detailsBuilder.AppendLine(string.Format(
                            "    • {0} {1} {2}",
                            hoursForDay.FromTime3.ToString(DateTimeFormatInfo.CurrentInfo.ShortTimePattern),
                            toStr,
                            hoursForDay.ToTime3.ToString(DateTimeFormatInfo.CurrentInfo.ShortTimePattern)));
                    }
                    detailsBuilder.AppendLine();
                    detailsBuilder.AppendLine(TeamSchedulingAppInterop.GetProjectFile().Lang.ValueForKey("kBasedOn"));
                    // The working statuses map to sources the same way the non-working ones do in
                    // GetNonWorkingTimeDetails.
                    switch (statusBasedOnCalendar)
                    {
                        case MPXCalendar.Working:
                            detailsBuilder.AppendLine("    " + string.Format(
                              TeamSchedulingAppInterop.GetProjectFile().Lang.ValueForKey("kDefaultWorkWeekOnCalendar"),
                              calendar.Name));
                            break;
                        case MPXCalendar.ExceptionWorking:
                            detailsBuilder.AppendLine("    " + string.Format(
                                TeamSchedulingAppInterop.GetProjectFile().Lang.ValueForKey("kExceptionXOnCalendarY"),
                                exception == null ? string.Empty : exception.Name,
                                exception != null ? ((MPXCalendarHours)exception).ParentCalendar.Name : calendar.Name));
                            break;
                        case MPXCalendar.NonDefaultWorkWeektHours:
                            detailsBuilder.AppendLine("    " + string.Format(
                                TeamSchedulingAppInterop.GetProjectFile().Lang.ValueForKey(
                                    "kNonDefaultWorkWeekOnCalendar"), workWeek.Name, workWeek.GetCalendarName()));
                            break;
                    }
                }
                return detailsBuilder.ToString();
            }
        }

        /// <summary>
        /// Finds global holidays containing the given moment. Both dates take day's year, and
        /// YearlyOccurs also tries the year before, so day 2024-01-01 matches a yearly 12-31..01-01
        /// holiday through its 2023-12-31 start.
        /// </summary>
        public Holiday[] GetHolidays(DateTime day)
        {
            var holidays = Global.GetGlobalHolidays().Where(holiday =>
                                                      {
                                                          DateTime holidayStart = GetHolidayDate(
                                                              holiday.StartDate,
                                                              holiday.Yearly,
                                                              day.Year,
                                                              isFinishDate: false);
                                                          DateTime holidayFinish = GetHolidayDate(
                                                              holiday.EndDate,
                                                              holiday.Yearly,
                                                              day.Year,
                                                              isFinishDate: true);
                                                          // DateBetween excludes the end, but the finish sits
                                                          // at 23:59:59, so midnight of the holiday's last day
                                                          // still matches.
                                                          return YearlyOccurs(holiday.Yearly, holidayStart, holidayFinish,
                                                              (s, f) => DateBetween(day, s, f));
                                                      });
            return holidays.ToArray();
        }

        /// <summary>
        /// Returns only holidays that cover the entire range; a holiday from 03-01 to 03-03 covers
        /// 03-02 09:00..17:00 but not 03-02..03-05.
        /// </summary>
        public Holiday[] GetHolidays(DateTime start, DateTime finish)
        {
            var holidays = Global.GetGlobalHolidays().Where(
                holiday =>
                {
                    var holidayStart = GetHolidayDate(holiday.StartDate, holiday.Yearly, start.Year, isFinishDate: false);
                    var holidayFinish = GetHolidayDate(holiday.EndDate, holiday.Yearly, finish.Year, isFinishDate: true);
                    return YearlyOccurs(holiday.Yearly, holidayStart, holidayFinish, (s, f) => s <= start && f >= finish);
                });

            return holidays.ToArray();
        }

        /// <summary>
        /// Like GetHolidays(day), but over the member's own time-offs.
        /// </summary>
        public Holiday[] GetTimeOffs(DateTime day)
        {
            Holiday[] timeoffHolidays = Global.GetResourceOptions(
                    this.Email)
                .TimeOff.Where(timeOff =>
                               YearlyOccurs(
                                   timeOff.Yearly,
                                   GetHolidayDate(timeOff.StartDate, timeOff.Yearly, day.Year, isFinishDate: false),
                                   GetHolidayDate(timeOff.EndDate, timeOff.Yearly, day.Year, isFinishDate: true),
                                   (s, f) => DateBetween(day, s, f)))
                    .ToArray();
            return timeoffHolidays;
        }

        /// <summary>
        /// Like GetHolidays(start, finish), but over the member's own time-offs, each needing to
        /// cover the whole range.
        /// </summary>
        public Holiday[] GetTimeOffs(DateTime start, DateTime finish)
        {
            var timeOffs = Global.GetResourceOptions(this.Email).TimeOff.Where(timeOff =>
            {
                var timeOffStart = GetHolidayDate(timeOff.StartDate, timeOff.Yearly, start.Year, isFinishDate: false);
                var timeOffFinish = GetHolidayDate(timeOff.EndDate, timeOff.Yearly, finish.Year, isFinishDate: true);
                return YearlyOccurs(timeOff.Yearly, timeOffStart, timeOffFinish, (s, f) => s <= start && f >= finish);
            });
            return timeOffs.ToArray();
        }

        /// <summary>
        /// Returns the member's resource calendar, or the project calendar when no resource matches
        /// or the resource has none, and null when there is no project file.
        /// </summary>
        private MPXCalendar GetResourceCalendar()
        {
            var project = TeamSchedulingAppInterop.GetProjectFile();
            if (project == null) return null;
            var resource =
                project.GetAllResources().Cast<Resource>().FirstOrDefault(
                    r => !string.IsNullOrEmpty(r.EmailAddress) && r.EmailAddress.ToLower() == this.Email);
            if (resource != null)
            {
                // The match is looked up again by UniqueID, and the instance that call returns is
                // the one whose calendar is used.
                resource = project.getResourceByUniqueID(resource.UniqueID);
            }
            return ((resource != null)
                    && (resource.ResourceCalendar != null))
                       ? resource.ResourceCalendar
                       : project.GetProjectCalendar();
        }

        /// <summary>
        /// Turns a stored holiday or time-off date into a DateTime. A yearly entry is moved into
        /// currentYear, so 2019-12-25 becomes 2024-12-25 when currentYear is 2024, and 02-29 becomes
        /// 02-28 in a year that has no 29th. A finish date is
        /// pushed to 23:59:59 of its day so the whole last day counts. An empty date string gives
        /// DateTime.MinValue, or 23:59:59 of that first day for a finish date. A string that does
        /// not parse also leaves the date at MinValue.
        /// </summary>
        private static DateTime GetHolidayDate(string dateStr, string yearlyStr, int currentYear, bool isFinishDate)
        {
            // This return comes before the finish-date step, so an empty finish string gives
            // MinValue itself, not 23:59:59 of that day.
            if (string.IsNullOrEmpty(dateStr)) return DateTime.MinValue;
            var isYearly = false;
            try
            {
                // A null yearlyStr throws here; the error is logged and the entry is treated as
                // not yearly.
                yearlyStr = yearlyStr.ToLower();
                isYearly = (yearlyStr == "yes");
            }
            catch (Exception ex)
            {
                Tracking.WriteLocalLogError(ex, null);
            }

            var date = DateTime.MinValue;
            if (DateTime.TryParse(dateStr, out date))
            {
                // adjust the year for holiday if needed.
                if (isYearly)
                {
                    if (date.Year != currentYear)
                    {
                        // AddYears moves the date by the year difference, keeping month and day
                        // except for the leap-day case.
                        date = date.AddYears(currentYear - date.Year);
                    }
                }
            }
            if (isFinishDate)
            {
                // set the finish date to last second of the current day
                date = date.AddDays(1).AddSeconds(-1);
            }
            return (date);
        }

        /// <summary>
        /// Half-open test: the start is included and the end is not.
        /// </summary>
        private static bool DateBetween(DateTime date, DateTime intervalStart, DateTime intervalEnd)
        {
            return ((date >= intervalStart) && (date < intervalEnd));
        }

        /// <summary>
        /// Takes a yearly entry's dates as GetHolidayDate put them into the years of a range's start
        /// and finish, and tests the entry's occurrence that begins in each year from the one
        /// before the start up to the finish. An entry across the year end, such as 12-24 to 01-02,
        /// ends in the year after it begins. Any other entry is tested as it is.
        /// </summary>
        private static bool YearlyOccurs(string yearlyStr, DateTime start, DateTime finish, Func<DateTime, DateTime, bool> test)
        {
            // Range 2023-12-30..2024-01-02 with a yearly 12-31..01-01 entry arrives as
            // 2023-12-31..2024-01-01 23:59:59, so years is 1.
            int years = finish.Year - start.Year;
            // Entries that are not yearly, have no start date, or end before they start in years
            // are tested once as they are.
            if (!string.Equals(yearlyStr, "yes", StringComparison.OrdinalIgnoreCase) || start == DateTime.MinValue || years < 0)
            {
                return test(start, finish);
            }
            // Moving finish back by years gives 2023-01-01 23:59:59, which is before the start, so
            // it is moved forward one year to 2024-01-01 23:59:59, marking an entry that crosses
            // the year end.
            finish = finish.AddYears(-years);
            if (finish < start) finish = finish.AddYears(1);
            // Offsets run from -1 to years; in the example, -1 tests 2022-12-31..2023-01-01 and 0
            // tests 2023-12-31..2024-01-01, which overlaps the range. The -1 catches an occurrence
            // that began in the previous year.
            for (int year = -1; year <= years; year++)
            {
                if (test(start.AddYears(year), finish.AddYears(year))) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns a value indicating whether two time intervals overlap.
        /// </summary>
        /// <param name="s1">The start of the first interval.</param>
        /// <param name="f1">The end of the first interval.</param>
        /// <param name="s2">The start of the second interval.</param>
        /// <param name="f2">The end of the second interval.</param>
        private static bool IntervalsOverlap(DateTime s1, DateTime f1, DateTime s2, DateTime f2)
        {
            // Endpoints are inclusive, so intervals that only share one instant overlap.
            return (s1 <= f2) && (s2 <= f1);
        }

        /// <summary>
        /// Replaces the member's assignments with those in the given projects whose Email equals
        /// this member's exactly, with case mattering.
        /// </summary>
        internal void SetProjects(ProjectInfo[] projects)
        {
            var foundAssignments = new List<AssignmentInfo>();
            foreach (ProjectInfo projectInfo in projects)
            {
                foreach (AssignmentInfo assignmentInfo in projectInfo.Assignments)
                {
                    if (assignmentInfo.Email == Email)
                    {
                        foundAssignments.Add(assignmentInfo);
                    }
                }
            }
            // The whole array is replaced, so assignments from projects not passed here are
            // dropped.
            m_Assignments = foundAssignments.ToArray();
        }

    } // TeamMemberWorkScheduleCalendar

    /// <summary>
    /// Static hooks the host sets so this code can reach the project file, credentials, team list
    /// and the floating panel without depending on the host.
    /// </summary>
    public static class TeamSchedulingAppInterop
    {
        public delegate bool GetUseBetaServicesDegelate();
        public delegate string GetUpsEmailDelegate();
        public delegate string GetUpsTokenDelegate();
        public delegate string[] GetTeamMembersEmailDelegate();
        public delegate string GetDrive365FileIdDelegate();
        public delegate MPPFile GetProjectFileDelegate();
        public delegate void RefreshScreenDelegate();
        public delegate void HideWorkScheduleFloatingPanelDelegate();

        /// <summary>
        /// Each default returns false, null, zero or an empty array, or does nothing; with the
        /// default GetProjectFile, the calendar lookup yields null and calendar checks are skipped.
        /// </summary>
        public static GetUseBetaServicesDegelate        GetUseBetaServices              = () => false;
        public static GetUpsEmailDelegate               GetUpsEmail                     = () => null;
        public static GetUpsTokenDelegate               GetUpsToken                     = () => null;
        public static GetTeamMembersEmailDelegate       GetTeamMembersEmail             = () => new string[0];
        public static GetDrive365FileIdDelegate         GetDrive365FileId               = () => null;
        public static GetProjectFileDelegate            GetProjectFile                  = () => null;
        public static RefreshScreenDelegate             RefreshScreen                   = () => { };
        public static HideWorkScheduleFloatingPanelDelegate   HideWorkScheduleFloatingPanel = () => { };

        public static Func<float>	GetWorkScheduleFloatingPanelWidth		= () => 0.0f;
        public static Func<float>	GetWorkScheduleFloatingPanelHeight		= () => 0.0f;
        public static Func<bool>	GetWorkScheduleFloatingPanelIsMouseOver	= () => false;
        public static Func<bool>	GetWorkScheduleFloatingPanelIsVisible	= () => false;
    }
}
