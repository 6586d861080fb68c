// Stand-in for the maker's plan-file library (Velvario.MPPPCL): the open plan, held as plain
// classes that the example reads from JSON. Only the members the team scheduling code calls.
using System.Collections.Generic;
using System.Linq;
using Velvario.MPPPCL.Support.Collections;

namespace Velvario.MPPPCL.Mpp
{
  public class MPPFile
  {
    public ProjectHeader ProjectHeader { get; set; } = new ProjectHeader();

    /// <summary>
    /// The summary task; its name stands for the plan when the title is empty.
    /// </summary>
    public MPXTask ProjectTask { get; set; } = new MPXTask();

    public bool IsSubProject { get; set; }

    public Lang Lang { get; set; } = new Lang();

    public MPXCalendar ProjectCalendar { get; set; }

    public List<Resource> Resources { get; set; } = new List<Resource>();

    public List<ResourceAssignment> Assignments { get; set; } = new List<ResourceAssignment>();

    /// <summary>
    /// Plans inserted into this one.
    /// </summary>
    public List<MPPFile> SubProjects { get; set; } = new List<MPPFile>();

    /// <summary>
    /// This plan's assignments and those of its sub-plans, each with ParentFile set to the file
    /// that holds it.
    /// </summary>
    public ResourceAssignment[] GetAllAssignments()
    {
      foreach (var assignment in Assignments)
      {
        assignment.ParentFile = this;
      }

      return Assignments.Concat(SubProjects.SelectMany(subProject => subProject.GetAllAssignments())).ToArray();
    }

    public ArrayList GetAllResources()
    {
      var resources = new ArrayList();
      resources.AddRange(Resources);
      return resources;
    }

    public Resource getResourceByUniqueID(int uniqueId)
    {
      return Resources.FirstOrDefault(resource => resource.UniqueID == uniqueId);
    }

    public MPXCalendar GetProjectCalendar()
    {
      return ProjectCalendar;
    }
  }

  public class ProjectHeader
  {
    /// <summary>
    /// The plan's title.
    /// </summary>
    public string ProjectTab { get; set; }

    /// <summary>
    /// First day of the week, numbered as DayOfWeek.
    /// </summary>
    public int WeekStartDay { get; set; }
  }

  /// <summary>
  /// The language table, English only.
  /// </summary>
  public class Lang
  {
    private static readonly Dictionary<string, string> m_English = new Dictionary<string, string>()
    {
      { "kChangeWorkingTime_To", "to" },
      { "kBasedOn", "based on:" },
      { "kDefaultWorkWeekOnCalendar", "default work week of calendar '{0}'" },
      { "kExceptionXOnCalendarY", "exception '{0}' of calendar '{1}'" },
      { "kNonDefaultWorkWeekOnCalendar", "non-default work week '{0}' of calendar '{1}'" }
    };

    public string ValueForKey(string key)
    {
      return m_English[key];
    }
  }
}
