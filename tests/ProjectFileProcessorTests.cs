/*
 * Checks that ExtractProjectMetadata turns a plan into a ProjectInfo. It keeps only team members'
 * assignments from the main plan, lower-cases emails, gives negative ids and drops times of day.
 * It also checks the skip flags, the fallback name and the argument checks. SetProjectId is
 * checked for rewriting task ids together with the assignments that point at them.
 */
using System;
using System.Linq;
using Velvario.MPPPCL.Mpp;
using Velvario.TeamScheduling.API.Models;
using Velvario.TeamScheduling.Metadata;
using Xunit;
using static Velvario.TeamScheduling.Tests.Plans;

namespace Velvario.TeamScheduling.Tests
{
  public class ProjectFileProcessorTests
  {
    private static readonly string[] Team = { "ann@example.com", "bob@example.com" };

    [Fact]
    public void ExtractsTheTeamsTasksAndAssignmentsOfTheMainPlan()
    {
      var design = Task(7, "Design");
      var start = DateTime.Today.AddDays(1);
      var plan = Plan("Website",
        Assign("Ann@Example.com", design, start.AddHours(8), start.AddDays(2).AddHours(17), 0.5),
        Assign("bob@example.com", design, start, start.AddDays(1)),
        Assign("carol@example.com", Task(8, "Not the team's"), start, start));
      var subPlan = Plan("Inserted", Assign("ann@example.com", Task(9, "In a sub-plan"), start, start));
      subPlan.IsSubProject = true;
      plan.SubProjects.Add(subPlan);

      var project = ProjectFileProcessor.ExtractProjectMetadata(plan, Team, "drive-1");

      // The plan's title becomes the name and the drive file id becomes the GUID, with -1 as the
      // project id.
      Assert.Equal((-1, "drive-1", "Website"), (project.Id, project.GUID, project.Name));
      var task = Assert.Single(project.Tasks);
      // Task 8 has only a non-member's assignment and task 9 lies in a sub-plan, so both are left
      // out.
      Assert.Equal((-1, 7, "Design", true), (task.Id, task.TaskUniqueId, task.Name, task.HasAssignments));
      Assert.Equal(new[] { "ann@example.com", "bob@example.com" }, project.Assignments.Select(a => a.Email));
      // New assignments are numbered downward from -1, and each one points at its task's id, also
      // -1.
      Assert.Equal(new[] { -1, -2 }, project.Assignments.Select(a => a.Id));
      Assert.All(project.Assignments, a => Assert.Equal(-1, a.TeamTaskId));
      var ann = project.Assignments[0];
      // Start and finish lose their hours (8:00 and 17:00), leaving start and start plus two days,
      // while the peak of 0.5 is kept.
      Assert.Equal((start, start.AddDays(2), 0.5, false), (ann.StartDate, ann.FinishDate, ann.Peak, ann.SkipTeamScheduling));
    }

    [Fact]
    public void MarksOldInactiveAndCompletedAssignmentsToBeSkipped()
    {
      var today = DateTime.Today;
      var plan = Plan("Skips",
        Assign("ann@example.com", Task(1, "Old"), today.AddMonths(-4), today),
        Assign("ann@example.com", Task(2, "Inactive", isActive: false), today, today),
        Assign("ann@example.com", Task(3, "Completed", percent: 100), today, today),
        Assign("ann@example.com", Task(4, "Current", percent: 50), today.AddMonths(-2), today));

      var project = ProjectFileProcessor.ExtractProjectMetadata(plan, Team, "drive-1");

      // Old starts four months back and is skipped, while Current starts two months back and is
      // kept. Inactive and completed tasks are skipped regardless of date.
      Assert.Equal(new[] { true, true, true, false }, project.Assignments.Select(a => a.SkipTeamScheduling));
      // A task counts as having assignments only when one of them is not skipped.
      Assert.Equal(new[] { false, false, false, true }, project.Tasks.Select(t => t.HasAssignments));
      // PercentComplete is stored as a fraction, so 100 becomes 1.0 and 50 becomes 0.5.
      Assert.Equal(new[] { 0.0, 0.0, 1.0, 0.5 }, project.Tasks.Select(t => t.PercentComplete));
    }

    [Fact]
    public void UsesTheSummaryTaskNameWhenThePlanHasNoTitle()
    {
      var plan = Plan("");
      plan.ProjectTask = Task(0, "Summary name");

      // A null drive file id is accepted.
      Assert.Equal("Summary name", ProjectFileProcessor.ExtractProjectMetadata(plan, Team, null).Name);
    }

    [Fact]
    public void ThrowsOnMissingArguments()
    {
      // An empty drive file id does not throw; only a null plan or a null team list does, and each
      // names its parameter.
      Assert.Equal("projectFile", Assert.Throws<ArgumentNullException>(() => ProjectFileProcessor.ExtractProjectMetadata(null, Team, "")).ParamName);
      Assert.Equal("teamMembersEmail", Assert.Throws<ArgumentNullException>(() => ProjectFileProcessor.ExtractProjectMetadata(Plan("x"), null, "")).ParamName);
    }

    [Fact]
    public void SetProjectIdRewritesTaskIdsAndTheirAssignmentLinksTogether()
    {
      var project = new ProjectInfo()
      {
        Tasks = new[] { new TaskInfo() { Id = 1 }, new TaskInfo() { Id = 2 } },
        Assignments = new[] { new AssignmentInfo() { TeamTaskId = 2 }, new AssignmentInfo() { TeamTaskId = 1 } }
      };

      // With project 3, task id 1 becomes 0x80030001 and id 2 becomes 0x80030002. Those values
      // exceed int.MaxValue, so unchecked is needed to write them as int.
      ProjectInfo.SetProjectId(project, 3);

      Assert.Equal(3, project.Id);
      Assert.All(project.Tasks, t => Assert.Equal(3, t.TeamProjectId));
      Assert.Equal(new[] { unchecked((int)0x80030001), unchecked((int)0x80030002) }, project.Tasks.Select(t => t.Id));
      // The first assignment pointed at task 2 and now holds task 2's new id, so the links follow
      // the rewritten tasks.
      Assert.Equal(new[] { project.Tasks[1].Id, project.Tasks[0].Id }, project.Assignments.Select(a => a.TeamTaskId));
    }
  }
}
