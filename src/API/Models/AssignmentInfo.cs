/*
 * Data carrier for one person's work on a task, linked to its TaskInfo through TeamTaskId, which
 * ProjectInfo.SetProjectId rewrites along with the task id.
 */
using System;

namespace Velvario.TeamScheduling.API.Models
{
  public class AssignmentInfo
  {
    public int Id { get; set; }

    public string Email { get; set; }

    public int TeamTaskId { get; set; }

    public DateTime StartDate { get; set; }

    public DateTime FinishDate { get; set; }

    public double Peak { get; set; }

    public int IsPast { get; set; }

    public bool SkipTeamScheduling { get; set; }
  }
}
