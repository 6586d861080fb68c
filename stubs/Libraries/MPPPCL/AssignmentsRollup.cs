// Stand-in for the maker's plan-file library (Velvario.MPPPCL): a resource's assignments laid out
// in rows. Only the members the team scheduling code calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Velvario.MPPPCL.Support.Collections;

namespace Velvario.MPPPCL.Mpp
{
  public class AssignmentsRollup
  {
    /// <summary>
    /// The row layout options of the host's drawing are not used by this stand-in.
    /// </summary>
    public AssignmentsRollup(Resource resource, int level, bool expanded)
    {
    }

    public List<ResourceAssignment> Scheduled { get; set; } = new List<ResourceAssignment>();

    public ArrayList Unscheduled { get; set; } = new ArrayList();

    /// <summary>
    /// Start at the extremes, so the first assignment compared sets them.
    /// </summary>
    public DateTime EarliestStart { get; set; } = DateTime.MaxValue;

    public DateTime LatestFinish { get; set; } = DateTime.MinValue;

    public int RowsUnscheduled { get; set; }

    public void ConcatScheduled()
    {
      Scheduled = Scheduled.OrderBy(assignment => assignment.Start).ThenBy(assignment => assignment.Finish).ToList();
    }

    /// <summary>
    /// Puts each scheduled assignment, in order, into the first row where it overlaps nothing and
    /// gives the number of rows, the unscheduled rows added.
    /// </summary>
    public int CalculateRows()
    {
      var rowFinishes = new List<DateTime>();
      foreach (var assignment in Scheduled)
      {
        var row = rowFinishes.FindIndex(finish => finish < assignment.Start);
        if (row < 0)
        {
          rowFinishes.Add(assignment.Finish);
        }
        else
        {
          rowFinishes[row] = assignment.Finish;
        }
      }

      return rowFinishes.Count + RowsUnscheduled;
    }
  }
}
