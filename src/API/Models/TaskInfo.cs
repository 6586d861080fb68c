/*
 * Describes one project task; Id is what AssignmentInfo.TeamTaskId refers to, and TaskUniqueId
 * holds the task's UniqueID from the file.
 */
using System;

namespace Velvario.TeamScheduling.API.Models
{
  public class TaskInfo
  {
    public int Id { get; set; }

    public int TaskUniqueId { get; set; }

    public string Name { get; set; }

    public int TeamProjectId { get; set; }

    public double PercentComplete { get; set; }

    public DateTime FinishDate { get; set; }

    public bool HasAssignments { get; set; }
  }
}
