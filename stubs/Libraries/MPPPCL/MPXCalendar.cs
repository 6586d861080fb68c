// Stand-in for the maker's plan-file library (Velvario.MPPPCL): a working-time calendar with a
// default work week, exceptions and non-default work weeks. Only the members the team scheduling
// code calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Velvario.MPPPCL.Mpp
{
  public class MPXCalendar
  {
    public const int Working = 0;
    public const int NonWorking = 1;
    public const int ExceptionWorking = 2;
    public const int ExceptionNonWorking = 3;
    public const int NonDefaultWorkWeek = 4;
    public const int NonDefaultWorkWeektHours = 5;

    public string Name { get; set; }

    /// <summary>
    /// The default work week, indexed by DayOfWeek. A day without hours is non-working.
    /// </summary>
    public MPXCalendarHours[] WorkWeek { get; set; } = new MPXCalendarHours[7];

    public List<MPXCalendarException> Exceptions { get; set; } = new List<MPXCalendarException>();

    public List<MPXCalendarWorkWeek> WorkWeeks { get; set; } = new List<MPXCalendarWorkWeek>();

    /// <summary>
    /// The exception covering the day decides first, then a non-default work week covering it,
    /// then the default work week. The exception or work week that decided is handed back.
    /// </summary>
    public int GetWorkingStatus(DateTime day, ref MPXCalendarException exception, ref MPXCalendarWorkWeek workWeek)
    {
      var coveringException = Exceptions.FirstOrDefault(candidate => candidate.Covers(day));
      if (coveringException != null)
      {
        coveringException.ParentCalendar = this;
        exception = coveringException;
        return coveringException.IsWorking ? ExceptionWorking : ExceptionNonWorking;
      }

      var coveringWorkWeek = WorkWeeks.FirstOrDefault(candidate => candidate.Covers(day));
      if (coveringWorkWeek != null)
      {
        coveringWorkWeek.ParentCalendar = this;
        workWeek = coveringWorkWeek;
        return IsWorking(coveringWorkWeek.Days, day) ? NonDefaultWorkWeektHours : NonDefaultWorkWeek;
      }

      return IsWorking(WorkWeek, day) ? Working : NonWorking;
    }

    public bool IsWorkingDate(DateTime day, out MPXCalendarHours hours)
    {
      hours = getCalHours(day);
      return hours != null && hours.IsWorking;
    }

    /// <summary>
    /// The day's hours, from the same source that decides its working status.
    /// </summary>
    public MPXCalendarHours getCalHours(DateTime day)
    {
      MPXCalendarException exception = null;
      MPXCalendarWorkWeek workWeek = null;
      GetWorkingStatus(day, ref exception, ref workWeek);
      if (exception != null)
      {
        return exception;
      }

      var days = workWeek != null ? workWeek.Days : WorkWeek;
      return days[(int)day.DayOfWeek];
    }

    private static bool IsWorking(MPXCalendarHours[] days, DateTime day)
    {
      var hours = days[(int)day.DayOfWeek];
      return hours != null && hours.IsWorking;
    }
  }

  /// <summary>
  /// Up to three ranges of working hours in a day. Only the time of day of each value counts.
  /// </summary>
  public class MPXCalendarHours
  {
    public DateTime FromTime1 { get; set; }

    public DateTime ToTime1 { get; set; }

    public DateTime FromTime2 { get; set; }

    public DateTime ToTime2 { get; set; }

    public DateTime FromTime3 { get; set; }

    public DateTime ToTime3 { get; set; }

    /// <summary>
    /// Length of the second range in minutes; 0 when there is none.
    /// </summary>
    public double Interval2 => (ToTime2.TimeOfDay - FromTime2.TimeOfDay).TotalMinutes;

    public double Interval3 => (ToTime3.TimeOfDay - FromTime3.TimeOfDay).TotalMinutes;

    public MPXCalendar ParentCalendar { get; set; }

    internal bool IsWorking => ToTime1.TimeOfDay > FromTime1.TimeOfDay;
  }

  /// <summary>
  /// A named date range that is working with its own hours, or non-working without any.
  /// </summary>
  public class MPXCalendarException : MPXCalendarHours
  {
    public string Name { get; set; }

    public DateTime Start { get; set; }

    public DateTime Finish { get; set; }

    internal bool Covers(DateTime day)
    {
      return Start.Date <= day.Date && day.Date <= Finish.Date;
    }
  }

  /// <summary>
  /// A named date range with its own week, indexed by DayOfWeek.
  /// </summary>
  public class MPXCalendarWorkWeek
  {
    public string Name { get; set; }

    public DateTime Start { get; set; }

    public DateTime Finish { get; set; }

    public MPXCalendarHours[] Days { get; set; } = new MPXCalendarHours[7];

    internal MPXCalendar ParentCalendar { get; set; }

    public string GetCalendarName()
    {
      return ParentCalendar.Name;
    }

    internal bool Covers(DateTime day)
    {
      return Start.Date <= day.Date && day.Date <= Finish.Date;
    }
  }
}
