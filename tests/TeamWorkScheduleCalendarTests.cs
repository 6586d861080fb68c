/*
 * Checks a member calendar against the open plan's calendars, a fixed set of assignments, holidays
 * and time off. It covers the order GetDayStatus uses to decide a day and the text it gives back,
 * yearly holidays, and IsInTimeOff against overlap. It also covers overallocation, the assignment
 * rollup, and the fallback for people outside the team or with no plan open. Emails are given in
 * mixed case throughout, so matching has to ignore case.
 */
using System;
using System.Globalization;
using System.Linq;
using Velvario.GlobalTemplate.Standard;
using Velvario.MPPPCL.Mpp;
using Velvario.TeamScheduling.API.Models;
using Velvario.TeamScheduling.Models;
using UPSClient_PCL.Models.TemplateOptions;
using Xunit;
using static Velvario.TeamScheduling.Tests.Plans;

namespace Velvario.TeamScheduling.Tests
{
  /// <summary>
  /// A member calendar fed as TeamWorkSchedule feeds it, with the open plan's calendars. January
  /// 2030 starts on a Tuesday, so the 7th is a Monday.
  /// </summary>
  public class TeamWorkScheduleCalendarTests : HostHooksTest
  {
    private const string Ann = "ann@example.com";

    private readonly TeamWorkScheduleCalendar m_Calendar = new TeamWorkScheduleCalendar();

    private readonly MPPFile m_Plan = Plan("Calendars");

    public TeamWorkScheduleCalendarTests()
    {
      var calendar = StandardCalendar();
      // An exception with no hours is non-working, which turns Friday the 18th off.
      calendar.Exceptions.Add(new MPXCalendarException() { Name = "Shutdown", Start = Jan(18), Finish = Jan(18) });
      // This makes Saturday the 19th a working day from 9 to 13.
      calendar.Exceptions.Add(new MPXCalendarException()
      {
        Name = "Saturday shift", Start = Jan(19), Finish = Jan(19), FromTime1 = Jan(19).AddHours(9), ToTime1 = Jan(19).AddHours(13)
      });
      // Only Monday gets hours in the short week of the 21st to the 27th. The other days stay
      // null, so Tuesday the 22nd is non-working.
      var shortWeek = new MPXCalendarWorkWeek() { Name = "Short week", Start = Jan(21), Finish = Jan(27) };
      shortWeek.Days[(int)DayOfWeek.Monday] = Hours(8, 12);
      calendar.WorkWeeks.Add(shortWeek);
      m_Plan.ProjectCalendar = calendar;
      // The resource's email differs in case from Ann, so it is found only through a
      // case-insensitive match.
      m_Plan.Resources.Add(new Resource() { UniqueID = 1, EmailAddress = "Ann@example.com" });
      TeamSchedulingAppInterop.GetProjectFile = () => m_Plan;

      m_Calendar.SetTeamMembers(new[] { "Ann@Example.com", "bob@example.com" });
      // On the 8th Ann carries 0.5 + 0.75 = 1.25, and on the 9th 0.5 + 0.5 = 1.0. Bob carries 0.6
      // + 0.5 = 1.1 from March 5 to 10.
      m_Calendar.SetTeamSchedulingData(new[]
      {
        new ProjectInfo()
        {
          Tasks = new TaskInfo[0],
          Assignments = new[]
          {
            Assignment(Ann, Jan(7), Jan(9), 0.5),
            Assignment(Ann, Jan(8), Jan(8), 0.75),
            Assignment(Ann, Jan(9), Jan(9), 0.5),
            Assignment(Ann, Jan(12), Jan(13), 1.0),
            Assignment("bob@example.com", new DateTime(2030, 3, 1), new DateTime(2030, 3, 10), 0.6),
            Assignment("bob@example.com", new DateTime(2030, 3, 5), new DateTime(2030, 3, 20), 0.5)
          }
        }
      });
    }

    [Fact]
    public void DayStatusTakesCalendarThenAssignmentsThenHolidaysThenTimeOffThenFree()
    {
      // Ann is assigned on the 7th, so the Founders day holiday loses to the assignment.
      Global.Holidays.Add(Holiday("Founders day", "2030-01-07", "2030-01-07"));
      Global.Holidays.Add(Holiday("Team day", "2030-01-10", "2030-01-10"));
      Global.ResourceOptionsByEmail[Ann] = new ResourceOptions() { TimeOff = { Holiday("Dentist", "2030-01-10", "2030-01-11") } };

      // Saturday the 12th is non-working even with a full-time assignment, because the calendar is
      // checked first. A non-working day's details are a single line indented by four spaces, with
      // no hours.
      Assert.Equal(DayStatusValues.NonWorking, Status(Jan(12), out var details));
      Assert.Equal("    default work week of calendar 'Standard'", details);
      Assert.Equal(DayStatusValues.Assigned, Status(Jan(7), out _));
      Assert.Equal(DayStatusValues.Overallocated, Status(Jan(8), out _));
      // A total of exactly 1.0 on the 9th counts as Assigned, not Overallocated.
      Assert.Equal(DayStatusValues.Assigned, Status(Jan(9), out _));
      // The 10th is both a company holiday and Ann's time off, and the details name the holiday.
      // The 11th is time off only.
      Assert.Equal(DayStatusValues.TimeOff, Status(Jan(10), out details));
      Assert.Contains("'Team day' holiday (2030-01-10 - 2030-01-10)", details);
      Assert.Equal(DayStatusValues.TimeOff, Status(Jan(11), out details));
      Assert.Contains("'Dentist' time-off (2030-01-10 - 2030-01-11)", details);
      // A free Monday lists each range of hours as a bullet, followed by "based on:" and the
      // source of the hours.
      Assert.Equal(DayStatusValues.Free, Status(Jan(14), out details));
      Assert.Equal(new[] { $"• {Time(8)} to {Time(12)}", $"• {Time(13)} to {Time(17)}", "based on:", "default work week of calendar 'Standard'" },
                   Lines(details));
    }

    [Fact]
    public void DayStatusDetailsNameTheExceptionOrWorkWeekOrResourceCalendar()
    {
      Assert.Equal(DayStatusValues.NonWorking, Status(Jan(18), out var details));
      Assert.Equal("    exception 'Shutdown' of calendar 'Standard'", details);
      Assert.Equal(DayStatusValues.Free, Status(Jan(19), out details));
      Assert.Equal(new[] { $"• {Time(9)} to {Time(13)}", "based on:", "exception 'Saturday shift' of calendar 'Standard'" }, Lines(details));
      // Monday the 21st takes its 8 to 12 hours from the short week, which is named last in the
      // details.
      Assert.Equal(DayStatusValues.Free, Status(Jan(21), out details));
      Assert.Equal("non-default work week 'Short week' of calendar 'Standard'", Lines(details).Last());
      Assert.Equal(DayStatusValues.NonWorking, Status(Jan(22), out details));
      Assert.Equal("    non-default work week 'Short week' of calendar 'Standard'", details);

      // A resource calendar with no work week makes every day non-working, including Monday the
      // 14th, in place of the project calendar.
      var nightShift = new MPXCalendar() { Name = "Night shift" };
      m_Plan.Resources[0].ResourceCalendar = nightShift;
      Assert.Equal(DayStatusValues.NonWorking, Status(Jan(14), out details));
      Assert.Equal("    default work week of calendar 'Night shift'", details);
    }

    [Fact]
    public void YearlyHolidaysComeBackEveryYear()
    {
      // "Yes" counts as yearly regardless of case, while "no" makes the holiday apply only in
      // 2020.
      Global.Holidays.Add(Holiday("Independence day", "2020-07-04", "2020-07-04", "Yes"));
      Global.Holidays.Add(Holiday("Once", "2020-07-05", "2020-07-05", "no"));
      Global.Holidays.Add(Holiday("New year", "2019-12-31", "2020-01-01", "yes"));
      Global.Holidays.Add(Holiday("Leap day", "2020-02-29", "2020-02-29", "yes"));

      Assert.Equal(DayStatusValues.TimeOff, Status(new DateTime(2030, 7, 4), out _));
      Assert.Equal(DayStatusValues.Free, Status(new DateTime(2030, 7, 5), out _));
      // A yearly holiday spanning new year repeats on both of its days in 2030.
      Assert.Equal(DayStatusValues.TimeOff, Status(new DateTime(2030, 1, 1), out _));
      Assert.Equal(DayStatusValues.TimeOff, Status(new DateTime(2030, 12, 31), out _));
      // A yearly February 29 lands on February 28 in 2030.
      Assert.Equal(DayStatusValues.TimeOff, Status(new DateTime(2030, 2, 28), out _));
      Assert.True(m_Calendar.IsInTimeOff(Ann, new DateTime(2030, 12, 31, 9, 0, 0), new DateTime(2030, 12, 31, 17, 0, 0)));
      // Only the New year holiday touches December 30 to January 2, so it is the single entry
      // returned.
      Assert.True(m_Calendar.IsOverlappingTimeOffHoliday(Ann, new DateTime(2029, 12, 30), new DateTime(2030, 1, 2), out var holidays));
      Assert.Equal("New year", Assert.Single(holidays).Name);
      Assert.False(m_Calendar.IsOverlappingTimeOffHoliday(Ann, new DateTime(2030, 1, 2), new DateTime(2030, 1, 3), out holidays));
    }

    [Fact]
    public void IsInTimeOffNeedsOneEntryCoveringTheWholeRange()
    {
      Global.Holidays.Add(Holiday("First", "2030-02-04", "2030-02-04"));
      Global.Holidays.Add(Holiday("Second", "2030-02-05", "2030-02-05"));
      Global.ResourceOptionsByEmail[Ann] = new ResourceOptions() { TimeOff = { Holiday("Trip", "2030-01-14", "2030-01-16") } };

      // A finish at noon of the trip's last day still lies inside the trip, so the whole range is
      // covered.
      Assert.True(m_Calendar.IsInTimeOff(Ann, Jan(14), Jan(16).AddHours(12)));
      // Starting on the 13th, the day before the trip, gives false even though the ranges overlap.
      Assert.False(m_Calendar.IsInTimeOff(Ann, Jan(13), Jan(15)));
      // Two adjacent one-day holidays do not combine to cover a range that spans both.
      Assert.False(m_Calendar.IsInTimeOff(Ann, new DateTime(2030, 2, 4), new DateTime(2030, 2, 5, 12, 0, 0)));
      Assert.True(m_Calendar.IsOverlappingTimeOffHoliday(Ann, Jan(13), Jan(15), out var timeOffs));
      Assert.Equal("Trip", Assert.Single(timeOffs).Name);
    }

    [Fact]
    public void OverallocationNeedsMoreThanFullTime()
    {
      // Both assignments on the 8th come back, in the order they were fed, with peaks summing to
      // 1.25.
      Assert.True(m_Calendar.IsOverallocated(Ann, Jan(8), Jan(8), out var overlapped));
      Assert.Equal(new[] { 0.5, 0.75 }, overlapped.Select(a => a.Peak));
      // Between 1 and 2 o'clock on the 9th the total is only 1.0, so the answer is false and no
      // assignments are returned.
      Assert.False(m_Calendar.IsOverallocated(Ann, Jan(9).AddHours(1), Jan(9).AddHours(2), out overlapped));
      Assert.Empty(overlapped);
      Assert.False(m_Calendar.IsOverallocated("nobody@example.com", Jan(8), Jan(8), out overlapped));

      // Bob's single interval is the overlap March 5 to 10, where 0.6 + 0.5 = 1.1.
      var interval = Assert.Single(m_Calendar.GetTeamMemberCalendar("bob@example.com").GetOverallocationIntervals());
      Assert.Equal((new DateTime(2030, 3, 5), new DateTime(2030, 3, 10)), (interval.Start, interval.Finish));
    }

    [Fact]
    public void AssignmentsRollupPacksOverlappingAssignmentsIntoRows()
    {
      var memberCalendar = m_Calendar.GetTeamMemberCalendar(Ann);

      var rollup = memberCalendar.GetAssignmentsRollup(m_Plan.Resources[0]);

      // Each rolled-up assignment carries the member calendar's assignment in Tag, in the same
      // order.
      Assert.Equal(memberCalendar.GetAllAssignments(), rollup.Scheduled.Select(a => a.Tag));
      Assert.Equal((Jan(7), Jan(13)), (rollup.EarliestStart, rollup.LatestFinish));
      // Sorted by start and finish, the assignments are 7–9, 8–8, 9–9 and 12–13. The 8th opens row
      // 1, the 9th reuses row 1 (the 8th is before it) and the 12th reuses row 0 (the 9th is
      // before it), giving 2 rows.
      Assert.Equal(2, rollup.CalculateRows());
      // A null resource gives no rollup.
      Assert.Null(memberCalendar.GetAssignmentsRollup(null));
    }

    [Fact]
    public void MembersWithoutCalendarFallBackToTheProjectCalendarOrWeekends()
    {
      // Someone outside the team falls back to the plan's Standard calendar, and the details are a
      // single note naming it.
      Assert.Equal(DayStatusValues.Free, m_Calendar.GetDayStatus("nobody@example.com", Jan(14), out var details));
      Assert.Equal("Based on 'Standard' project calendar!", details);
      Assert.Equal(DayStatusValues.NonWorking, m_Calendar.GetDayStatus("nobody@example.com", Jan(18), out _));
      Assert.Equal(DayOfWeek.Monday, m_Calendar.FirstDayOfWeek);

      // With no plan open, only weekends are non-working: Saturday the 12th is off, and Friday the
      // 18th is free with empty details.
      TeamSchedulingAppInterop.GetProjectFile = () => null;
      Assert.Equal(DayStatusValues.NonWorking, m_Calendar.GetDayStatus("nobody@example.com", Jan(12), out details));
      Assert.Equal(DayStatusValues.Free, m_Calendar.GetDayStatus("nobody@example.com", Jan(18), out details));
      Assert.Equal("", details);
      Assert.Equal(CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek, m_Calendar.FirstDayOfWeek);
    }

    private DayStatusValues Status(DateTime day, out string details)
    {
      return m_Calendar.GetDayStatus(Ann, day, out details);
    }

    private static DateTime Jan(int day)
    {
      return new DateTime(2030, 1, day);
    }

    private static string Time(int hour)
    {
      // The expected times use the current culture's short time pattern, so they match the details
      // on any machine.
      return DateTime.Today.AddHours(hour).ToString(DateTimeFormatInfo.CurrentInfo.ShortTimePattern);
    }

    private static string[] Lines(string details)
    {
      return details.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
    }

    private static AssignmentInfo Assignment(string email, DateTime start, DateTime finish, double peak)
    {
      return new AssignmentInfo() { Email = email, StartDate = start, FinishDate = finish, Peak = peak };
    }
  }
}
