/*
 * Shared support for the tests: HostHooksTest captures each TeamSchedulingAppInterop hook when a
 * derived test is constructed and puts it back in Dispose, also clearing Global.Holidays and
 * Global.ResourceOptionsByEmail. Plans builds MPPFile plans, assignments, tasks, calendars and
 * holidays with fixed defaults. The assembly attribute makes xunit run tests one at a time.
 */
using System;
using System.Linq;
using UPSClient_PCL.Models.TemplateOptions;
using Velvario.GlobalTemplate.Standard;
using Velvario.MPPPCL.Mpp;
using Xunit;

// The hooks, the account settings and TeamWorkSchedule are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Velvario.TeamScheduling.Tests
{
  /// <summary>
  /// Restores the host hooks and empties the account settings after each test.
  /// </summary>
  public abstract class HostHooksTest : IDisposable
  {
    /// <summary>
    /// Field initializers run before a derived constructor's body, so these fields hold the hooks
    /// as they were before TeamWorkScheduleTests replaces them.
    /// </summary>
    private readonly TeamSchedulingAppInterop.GetUseBetaServicesDegelate m_GetUseBetaServices = TeamSchedulingAppInterop.GetUseBetaServices;
    private readonly TeamSchedulingAppInterop.GetUpsEmailDelegate m_GetUpsEmail = TeamSchedulingAppInterop.GetUpsEmail;
    private readonly TeamSchedulingAppInterop.GetUpsTokenDelegate m_GetUpsToken = TeamSchedulingAppInterop.GetUpsToken;
    private readonly TeamSchedulingAppInterop.GetTeamMembersEmailDelegate m_GetTeamMembersEmail = TeamSchedulingAppInterop.GetTeamMembersEmail;
    private readonly TeamSchedulingAppInterop.GetDrive365FileIdDelegate m_GetDrive365FileId = TeamSchedulingAppInterop.GetDrive365FileId;
    private readonly TeamSchedulingAppInterop.GetProjectFileDelegate m_GetProjectFile = TeamSchedulingAppInterop.GetProjectFile;
    private readonly TeamSchedulingAppInterop.RefreshScreenDelegate m_RefreshScreen = TeamSchedulingAppInterop.RefreshScreen;

    public virtual void Dispose()
    {
      // Derived classes call this last, after their own cleanup, so the hooks are restored only
      // once the schedule stops using them.
      TeamSchedulingAppInterop.GetUseBetaServices = m_GetUseBetaServices;
      TeamSchedulingAppInterop.GetUpsEmail = m_GetUpsEmail;
      TeamSchedulingAppInterop.GetUpsToken = m_GetUpsToken;
      TeamSchedulingAppInterop.GetTeamMembersEmail = m_GetTeamMembersEmail;
      TeamSchedulingAppInterop.GetDrive365FileId = m_GetDrive365FileId;
      TeamSchedulingAppInterop.GetProjectFile = m_GetProjectFile;
      TeamSchedulingAppInterop.RefreshScreen = m_RefreshScreen;
      Global.Holidays.Clear();
      Global.ResourceOptionsByEmail.Clear();
    }
  }

  /// <summary>
  /// Builds plans as the example reads them from JSON.
  /// </summary>
  internal static class Plans
  {
    public static MPPFile Plan(string title, params ResourceAssignment[] assignments)
    {
      var plan = new MPPFile() { ProjectHeader = new ProjectHeader() { ProjectTab = title, WeekStartDay = 1 } };
      plan.Assignments.AddRange(assignments);
      // Each Assign call creates its own Resource, so Distinct removes only a Resource object
      // passed in more than once.
      plan.Resources.AddRange(assignments.Select(assignment => assignment.Resource).Distinct());
      return plan;
    }

    public static ResourceAssignment Assign(string email, MPXTask task, DateTime start, DateTime finish, double peak = 1.0)
    {
      // String hash codes are randomized per process in .NET Core, so this UniqueID is stable only
      // within one test run.
      var resource = new Resource() { UniqueID = email.GetHashCode(), EmailAddress = email };
      return new ResourceAssignment(resource, start, finish) { Task = task, AssignmentPeakUnits = peak };
    }

    public static MPXTask Task(int uniqueId, string name, int percent = 0, bool isActive = true)
    {
      return new MPXTask()
      {
        UniqueID = uniqueId,
        Name = name,
        PercentComplete = new Percentage() { Percent = percent },
        Finish = DateTime.Today.AddDays(30),
        IsActive = isActive
      };
    }

    /// <summary>
    /// Mondays to Fridays, 08:00 to 12:00 and 13:00 to 17:00.
    /// </summary>
    public static MPXCalendar StandardCalendar()
    {
      var calendar = new MPXCalendar() { Name = "Standard" };
      // The loop covers DayOfWeek values 1 through 5, and WorkWeek is indexed by those values,
      // where Sunday is 0.
      for (var day = DayOfWeek.Monday; day <= DayOfWeek.Friday; day++)
      {
        calendar.WorkWeek[(int)day] = Hours(8, 12, 13, 17);
      }

      return calendar;
    }

    public static MPXCalendarHours Hours(int from1, int to1, int from2 = 0, int to2 = 0)
    {
      // When the second range is omitted, both of its times fall at midnight today.
      return new MPXCalendarHours()
      {
        FromTime1 = DateTime.Today.AddHours(from1),
        ToTime1 = DateTime.Today.AddHours(to1),
        FromTime2 = DateTime.Today.AddHours(from2),
        ToTime2 = DateTime.Today.AddHours(to2)
      };
    }

    public static Holiday Holiday(string name, string start, string end, string yearly = "no")
    {
      // Dates stay strings here; Yearly defaults to "no".
      return new Holiday() { Name = name, StartDate = start, EndDate = end, Yearly = yearly };
    }
  }
}
