/*
 * Turns an open project file into a ProjectInfo for the team scheduling cache, keeping only
 * assignments held by the given team members. Each kept assignment yields one AssignmentInfo, and
 * its task is added once as a TaskInfo; both get temporary negative ids that
 * ProjectInfo.SetProjectId can later re-key. The project Id is left at the -1 placeholder and the
 * GUID is the file id passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Velvario.MPPPCL.Mpp;
using Velvario.TeamScheduling.API.Models;

namespace Velvario.TeamScheduling.Metadata
{
  public class ProjectFileProcessor
  {
    public static ProjectInfo ExtractProjectMetadata(MPPFile projectFile, string[] teamMembersEmail, string drive365FileId)
    {
      if (projectFile == null)
      {
        throw new ArgumentNullException(nameof(projectFile));
      }

      if (teamMembersEmail == null)
      {
        throw new ArgumentNullException(nameof(teamMembersEmail));
      }

      // Id -1 is the placeholder that SetTeamSchedulingData in TeamWorkSchedule does not carry
      // over onto a modified project.
      var projectInfo = new ProjectInfo()
      {
        Id = -1,
        GUID = drive365FileId,
        Name = projectFile.ProjectHeader.ProjectTab,
        UpdatedAt = DateTime.UtcNow,
        APIVersion = 2,
        IsPasswordProtected = false
      };

      // Falls back to the project task's name when the header field is empty.
      if (string.IsNullOrEmpty(projectInfo.Name))
      {
        projectInfo.Name = projectFile.ProjectTask.Name;
      }

      var tasks = new List<TaskInfo>();
      var assignments = new List<AssignmentInfo>();

      // Cutoff is three calendar months before today's UTC date; assignments that start earlier
      // are skipped below.
      var minTeamSchedulingDate = DateTime.UtcNow.Date.AddMonths(-3);

      var assignedTeamMembers = GetAssignedTeamMembers(projectFile, teamMembersEmail);
      foreach (var ra in assignedTeamMembers)
      {
        var task = ra.Task;
        if (task != null)
        {
          // Build the task container
          var taskInfo = tasks.FirstOrDefault(c => c.TaskUniqueId == task.UniqueID);
          if (taskInfo == null)
          {
            // Tasks get negative ids in the order they are first seen (-1, -2, ...), and percent
            // complete becomes a fraction, so 50 percent is stored as 0.5.
            taskInfo = new TaskInfo()
            {
              Id = (tasks.Count + 1) * -1,
              TaskUniqueId = task.UniqueID,
              Name = task.Name,
              PercentComplete = (double)task.PercentComplete.Percent / 100.0,
              TeamProjectId = projectInfo.Id,
              HasAssignments = false,
              FinishDate = (DateTime)task.Finish
            };

            tasks.Add(taskInfo);
          }

          // Build the assignment info
          // Note: Old assignments and assignments of completed or inactive tasks are marked to be skipped
          //       by the team scheduling.
          var regularAssignment = new AssignmentInfo()
          {
            Id = (assignments.Count + 1) * -1,
            Email = ra.Resource.EmailAddress.ToLower(),
            TeamTaskId = taskInfo.Id,
            StartDate = ra.Start.Date,
            FinishDate = ra.Finish.Date,
            Peak = (double)ra.AssignmentPeakUnits,
            IsPast = 0,
            SkipTeamScheduling = false
          };

          // Any one of these three checks marks the assignment as skipped; for example, an
          // assignment on a completed task is skipped even if it starts today.
          if (ra.Start.Date < minTeamSchedulingDate)
          {
            regularAssignment.SkipTeamScheduling = true;
          }

          if (!task.IsActive)
          {
            regularAssignment.SkipTeamScheduling = true;
          }

          if (task.PercentComplete.IsCompleted)
          {
            regularAssignment.SkipTeamScheduling = true;
          }

          // A task counts as having assignments only when at least one of them is not skipped;
          // skipped assignments are still returned.
          if (!regularAssignment.SkipTeamScheduling)
          {
            taskInfo.HasAssignments = true;
          }

          assignments.Add(regularAssignment);
        }
      }

      projectInfo.Tasks = tasks.ToArray();
      projectInfo.Assignments = assignments.ToArray();

      return projectInfo;
    }

    private static ResourceAssignment[] GetAssignedTeamMembers(MPPFile projectFile, string[] teamMembersEmail)
    {
      // Keeps assignments whose ParentFile exists and is not a subproject and whose resource
      // email, lowercased, exactly matches a list entry, so list entries with capitals never
      // match.
      return projectFile.GetAllAssignments().Where(ra =>
        ra.ParentFile?.IsSubProject == false &&
        !string.IsNullOrEmpty(ra.Resource?.EmailAddress) &&
        teamMembersEmail.Contains(ra.Resource.EmailAddress.ToLower()))
        .ToArray();
    }
  }
}
