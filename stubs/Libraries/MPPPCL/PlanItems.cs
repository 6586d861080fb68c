// Stand-in for the maker's plan-file library (Velvario.MPPPCL): tasks, resources and assignments
// of a plan. Only the members the team scheduling code calls.
using System;

namespace Velvario.MPPPCL.Mpp
{
  public class MPXTask
  {
    public int UniqueID { get; set; }

    public string Name { get; set; }

    public Percentage PercentComplete { get; set; } = new Percentage();

    public DateTime? Finish { get; set; }

    public bool IsActive { get; set; } = true;
  }

  public class Percentage
  {
    /// <summary>
    /// From 0 to 100.
    /// </summary>
    public int Percent { get; set; }

    public bool IsCompleted => Percent >= 100;
  }

  public class Resource
  {
    public int UniqueID { get; set; }

    public string EmailAddress { get; set; }

    /// <summary>
    /// Null when the resource uses the project calendar.
    /// </summary>
    public MPXCalendar ResourceCalendar { get; set; }
  }

  public class ResourceAssignment
  {
    public ResourceAssignment(Resource resource, DateTime start, DateTime finish)
    {
      Resource = resource;
      Start = start;
      Finish = finish;
    }

    public MPXTask Task { get; set; }

    public Resource Resource { get; set; }

    public DateTime Start { get; set; }

    public DateTime Finish { get; set; }

    /// <summary>
    /// Fraction of full time: 1 is full time.
    /// </summary>
    public double AssignmentPeakUnits { get; set; } = 1.0;

    public MPPFile ParentFile { get; set; }

    public object Tag { get; set; }

    public bool IsUnscheduled => Start == DateTime.MinValue || Finish == DateTime.MinValue;
  }
}
