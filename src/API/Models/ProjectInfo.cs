/*
 * Describes one project with its tasks and assignments. SetProjectId stamps a project id onto the
 * project and its tasks, then re-keys each task id and every assignment that points to it.
 */
using System;

namespace Velvario.TeamScheduling.API.Models
{
  public class ProjectInfo
  {
    public int Id { get; set; }

    public string GUID { get; set; }

    public string Name { get; set; }

    public DateTime UpdatedAt { get; set; }

    public int APIVersion { get; set; }

    public bool IsPasswordProtected { get; set; }

    public TaskInfo[] Tasks { get; set; }

    public AssignmentInfo[] Assignments { get; set; }

    public static void SetProjectId(ProjectInfo project, int projectId)
    {
      project.Id = projectId;

      foreach (var task in project.Tasks)
      {
        task.TeamProjectId = projectId;

        // Combine the lower bits of the projectId and the task id to keep task ids unique across projects.
        var reallyUniqueTaskId = int.MinValue | ((projectId << 16) & 0x7FFF0000) | (task.Id & 0x0000FFFF);

        // Assignments are matched against the old task.Id, so this must run before task.Id is
        // overwritten below; projectId 3 and task id 5 give 0x80030005, which is negative because
        // the sign bit is set.
        foreach (var assignment in project.Assignments)
        {
          if (assignment.TeamTaskId == task.Id)
          {
            assignment.TeamTaskId = reallyUniqueTaskId;
          }
        }

        task.Id = reallyUniqueTaskId;
      }
    }
  }
}
