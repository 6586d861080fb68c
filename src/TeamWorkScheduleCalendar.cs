/*
 * Keeps one TeamMemberWorkScheduleCalendar per team member, keyed by lowercased email, and answers
 * availability questions by forwarding them to the matching member calendar. SetTeamMembers has to
 * run before SetTeamSchedulingData, because project data is pushed only to members already
 * registered. Queries for an empty or unknown email get neutral answers, and GetDayStatus falls
 * back to a project-calendar or weekday rule.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Velvario.MPPPCL.Mpp;
using Velvario.TeamScheduling.API.Models;
using Velvario.TeamScheduling.Models;
using UPSClient_PCL.Models.TemplateOptions;

namespace Velvario.TeamScheduling
{
  public class TeamWorkScheduleCalendar
  {
    private readonly Dictionary<string, TeamMemberWorkScheduleCalendar> m_TeamMemberCalendarsByEmail =
      new Dictionary<string, TeamMemberWorkScheduleCalendar>();

    /// <summary>
    /// Uses the open file's week start day cast directly to DayOfWeek, or the current culture's
    /// first day when no file is open.
    /// </summary>
    public DayOfWeek FirstDayOfWeek
    {
      get
      {
        var mppFile = TeamSchedulingAppInterop.GetProjectFile();
        if (mppFile == null)
        {
          return CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
        }

        return (DayOfWeek)mppFile.ProjectHeader.WeekStartDay;
      }
    }

    public void SetTeamMembers(string[] teamMembersEmail)
    {
      // Rebuild our per team-member calendars
      m_TeamMemberCalendarsByEmail.Clear();

      if (teamMembersEmail == null)
      {
        return;
      }

      // Keys are lowercased, so emails that differ only in case share one calendar and the last
      // one wins; a null entry throws NullReferenceException on ToLower.
      foreach (var email in teamMembersEmail)
      {
        var lower = email.ToLower();
        m_TeamMemberCalendarsByEmail[lower] = new TeamMemberWorkScheduleCalendar() { Email = lower };
      }
    }

    public void SetTeamSchedulingData(ProjectInfo[] projects)
    {
      // Each registered member calendar receives the whole project array, not only the projects
      // that changed.
      foreach (var teamMemberCalendar in m_TeamMemberCalendarsByEmail)
      {
        teamMemberCalendar.Value.SetProjects(projects);
      }
    }

    public TeamMemberWorkScheduleCalendar GetTeamMemberCalendar(string email)
    {
      if (string.IsNullOrEmpty(email))
      {
        return null;
      }

      // Exact lookup against lowercased keys, so callers must pass a lowercase email or they get
      // null.
      m_TeamMemberCalendarsByEmail.TryGetValue(email, out var calendar);
      return calendar;
    }

    public bool IsOverallocated(string email, DateTime start, DateTime finish, out AssignmentInfo[] overlappedAssignments)
    {
      var calendar = GetTeamMemberCalendar(email);
      // An unknown member is never reported as overallocated and gets an empty array rather than
      // null.
      if (calendar == null)
      {
        overlappedAssignments = new AssignmentInfo[0];
        return false;
      }

      return calendar.IsOverallocated(start, finish, out overlappedAssignments);
    }

    public bool IsOverlappingTimeOffHoliday(string email, DateTime start, DateTime finish, out Holiday[] timeOffs)
    {
      var calendar = GetTeamMemberCalendar(email);
      if (calendar == null)
      {
        timeOffs = new Holiday[0];
        return false;
      }

      return calendar.IsOverlappingTimeOffHoliday(start, finish, out timeOffs);
    }

    public bool IsInTimeOff(string email, DateTime start, DateTime finish)
    {
      var calendar = GetTeamMemberCalendar(email);
      if (calendar == null)
      {
        return false;
      }

      return calendar.IsInTimeOff(start, finish);
    }

    /// <summary>
    /// Get the status for a single day for a single-team-member.
    /// </summary>
    public DayStatusValues GetDayStatus(string email, DateTime day, out string details)
    {
      var calendar = GetTeamMemberCalendar(email);
      // Without a member calendar, the status comes from the open file's project calendar; with no
      // file open, Saturday and Sunday are NonWorking and other days Free, so this path never
      // returns Assigned, TimeOff or Overallocated.
      if (calendar == null)
      {
        // Fall back to the project calendar
        details = "Unable to fetch team scheduling data!";

        var mppFile = TeamSchedulingAppInterop.GetProjectFile();
        if (mppFile != null)
        {
          var projCalendar = mppFile.GetProjectCalendar();
          details = $"Based on '{projCalendar.Name}' project calendar!";

          if (!projCalendar.IsWorkingDate(day, out _))
          {
            return DayStatusValues.NonWorking;
          }

          return DayStatusValues.Free;
        }

        details = "";
        if (!IsWeekend(day))
        {
          return DayStatusValues.Free;
        }

        return DayStatusValues.NonWorking;
      }

      return calendar.GetDayStatus(day, out details);
    }

    /// <summary>
    /// Checks a fixed Saturday and Sunday, ignoring FirstDayOfWeek and any calendar.
    /// </summary>
    private static bool IsWeekend(DateTime day)
    {
      var dow = day.DayOfWeek;
      return dow == DayOfWeek.Saturday || dow == DayOfWeek.Sunday;
    }
  }
}
