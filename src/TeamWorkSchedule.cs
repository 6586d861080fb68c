/*
 * Holds the process-wide cache of team scheduling projects and keeps it current. While Active, a
 * loop started on the caller's synchronization context runs PerformUpdateAsync about once a
 * minute; each run fetches server updates, merges in the open project file and passes the result
 * to SetTeamSchedulingData. That method applies New, Modify and Delete updates to the GUID-keyed
 * store, rebuilds the id lookups, hands every project to TeamCalendar and raises DataChanged. The
 * public On... methods send local file changes, project closing and account changes through the
 * same path, and none of the shared state is locked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Velvario.GlobalTemplate.Standard;
using Velvario.MPPPCL.Mpp;
using Velvario.TeamScheduling.API;
using Velvario.TeamScheduling.API.Models;
using Velvario.TeamScheduling.Metadata;

namespace Velvario.TeamScheduling
{
  public sealed class TeamWorkSchedule
  {
    private static readonly Lazy<TeamWorkSchedule> m_Instance = new Lazy<TeamWorkSchedule>(() => new TeamWorkSchedule());

    /// <summary>
    /// Static, so Active is shared across the process; it changes only through SetActive.
    /// </summary>
    private static bool m_Active = false;

    public static readonly TimeSpan UpdateInterval = TimeSpan.FromSeconds(60);

    public static TeamWorkSchedule Instance => m_Instance.Value;

    public static bool Active
    {
      get => m_Active;
      set => SetActive(value);
    }

    public event EventHandler DataChanged;

    public TeamWorkScheduleCalendar TeamCalendar { get; private set; } = new TeamWorkScheduleCalendar();

    public DateTime LastUpdate { get; private set; } = DateTime.MinValue;

    /// <summary>
    /// Master store keyed by file GUID; m_TasksById and m_ProjectsById are rebuilt from it on every
    /// SetTeamSchedulingData call.
    /// </summary>
    private readonly Dictionary<string, ProjectInfo> m_ProjectsByGuid = new Dictionary<string, ProjectInfo>();

    private readonly Dictionary<int, TaskInfo> m_TasksById = new Dictionary<int, TaskInfo>();

    private readonly Dictionary<int, ProjectInfo> m_ProjectsById = new Dictionary<int, ProjectInfo>();

    /// <summary>
    /// The loop clears this when it ends, unless a newer loop has replaced the token source in the
    /// meantime.
    /// </summary>
    private Task m_PollUpdatesTask;

    private CancellationTokenSource m_CancelPollingUpdatesTokenSource = new CancellationTokenSource();

    private TeamWorkSchedule()
    {
    }

    private void StartPollingUpdates()
    {
      if (!Active)
      {
        return;
      }

      if (m_PollUpdatesTask != null)
      {
        KillPollingUpdatesTask();
      }

      // Must be called on a thread that has a synchronization context, otherwise
      // FromCurrentSynchronizationContext throws InvalidOperationException.
      var scheduler = TaskScheduler.FromCurrentSynchronizationContext();
      // Captured now so this loop keeps watching its own source after KillPollingUpdatesTask
      // replaces the field.
      var cancelToken = m_CancelPollingUpdatesTokenSource.Token;

      m_PollUpdatesTask = new Task(async () =>
      {
        while (Active && !cancelToken.IsCancellationRequested)
        {
          try
          {
            // A cancelled token throws here and is caught below, so the loop ends when Active is
            // false or its own token is cancelled.
            cancelToken.ThrowIfCancellationRequested();

            // PerformUpdateAsync catches its own errors, so a failed fetch does not end the loop;
            // the delay ends early on cancel.
            await PerformUpdateAsync();

            await Task.Delay(UpdateInterval, cancelToken);
          }
          catch (OperationCanceledException)
          {
            // Ignore this exception.
          }
        }

        // Tokens from the same source compare equal, so only a loop whose source is still current
        // clears the field; an older, killed loop leaves the newer task's reference alone.
        if (cancelToken == m_CancelPollingUpdatesTokenSource.Token)
        {
          m_PollUpdatesTask = null;
        }
      });

      m_PollUpdatesTask.Start(scheduler);
    }

    private async Task PerformUpdateAsync(bool forceUpdate = false)
    {
      if (!Active)
      {
        return;
      }

      try
      {
        // Throttle: unless forced, any call within 60 seconds of the last successful update
        // returns early; LastUpdate starts at MinValue, so the first call always goes ahead.
        if (!forceUpdate && (DateTime.UtcNow - LastUpdate) < UpdateInterval)
        {
          return;
        }

        if (!Global.HasSettings)
        {
          await Global.RefreshSettingsAsync(TeamSchedulingAppInterop.GetUpsEmail(),
                                            TeamSchedulingAppInterop.GetUpsToken(),
                                            0);
        }

        var currentProjectIds = m_ProjectsByGuid.Keys.ToArray();

        var lastUpdate = DateTime.MinValue;

        // With two or more cached projects, the since-time is the latest UpdatedAt, where the open
        // file (or "local-file") counts as today, and it is never earlier than today; with zero or
        // one project, the last successful update time is sent instead, which is MinValue on the
        // first run.
        if (m_ProjectsByGuid.Count > 1)
        {
          lastUpdate = m_ProjectsByGuid.Values.Max(project =>
          {
            var drive365FileId = TeamSchedulingAppInterop.GetDrive365FileId();
            if (string.IsNullOrEmpty(drive365FileId))
            {
              drive365FileId = "local-file";
            }

            if (project.GUID == "local-file" ||
                project.GUID == drive365FileId)
            {
              return DateTime.Today;
            }

            return project.UpdatedAt;
          });

          if (lastUpdate < DateTime.Today)
          {
            lastUpdate = DateTime.Today;
          }
        }
        else
        {
          lastUpdate = LastUpdate;
        }

        var updates = await TeamSchedulingClient.GetTeamSchedulingUpdates(currentProjectIds, lastUpdate);

        // When a file is open, its freshly extracted data replaces any server entry with the same
        // GUID as a Modify appended at the end, so the open file wins.
        var mppFile = TeamSchedulingAppInterop.GetProjectFile();
        if (mppFile != null)
        {
          var drive365FileId = TeamSchedulingAppInterop.GetDrive365FileId();
          if (string.IsNullOrEmpty(drive365FileId))
          {
            drive365FileId = "local-file";
          }

          var projectInfo = ProjectFileProcessor.ExtractProjectMetadata(mppFile, TeamSchedulingAppInterop.GetTeamMembersEmail(), drive365FileId);

          // Override update with the local project data (for visual consistency with the working file).
          var localFileList = new List<UpdateResponse>(updates);
          var existingLocal = localFileList.FirstOrDefault(u => u.Project.GUID == drive365FileId);
          if (existingLocal != null)
          {
            localFileList.Remove(existingLocal);
          }

          localFileList.Add(new UpdateResponse()
          {
            Type = UpdateTypes.Modify,
            Project = projectInfo
          });

          updates = localFileList.ToArray();
        }

        // LastUpdate is set only after the data is applied, so a failure leaves it unchanged and
        // the next poll tries again.
        SetTeamSchedulingData(updates);

        LastUpdate = DateTime.UtcNow;
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// Only swaps the token source. The running loop exits once Active is false or it sees its
    /// token cancelled.
    /// </summary>
    private void KillPollingUpdatesTask()
    {
      if (m_PollUpdatesTask == null)
      {
        return;
      }

      // Note: Poll Tasks can't be killed, only cooperatively cancelled so once we're responsive to the
      //       cancel token, we can re-inistialize it for the next time we're killed.
      m_CancelPollingUpdatesTokenSource.Cancel();
      m_CancelPollingUpdatesTokenSource = new CancellationTokenSource();
    }

    /// <summary>
    /// Runs one update on the calling synchronization context and then refreshes the screen; the
    /// refresh still runs when the update returns early or fails, because PerformUpdateAsync
    /// catches its errors.
    /// </summary>
    private void TriggerUpdate(bool forceUpdate = false)
    {
      var schedulerUi = TaskScheduler.FromCurrentSynchronizationContext();
      var task = new Task(async () =>
      {
        await PerformUpdateAsync(forceUpdate);
        TeamSchedulingAppInterop.RefreshScreen();
      });
      task.Start(schedulerUi);
    }

    public void ClearData()
    {
      m_TasksById.Clear();
      m_ProjectsById.Clear();
      m_ProjectsByGuid.Clear();

      // An empty team list clears every per-member calendar, so calendar lookups return null until
      // team members are set again.
      TeamCalendar.SetTeamMembers(new string[0]);
    }

    private int GetNextLocalProjectId()
    {
      // DefaultIfEmpty adds a 0 that the id < 0 filter drops, so with no negative ids the result
      // is -1; with ids 5, -1 and -3 the next id is -4.
      var existingLocalIds = m_ProjectsById.Keys.DefaultIfEmpty().Where(id => id < 0).ToArray();

      if (existingLocalIds.Length == 0)
      {
        return -1;
      }

      return existingLocalIds.Min() - 1;
    }

    public void OnLocalProjectChanged()
    {
      if (!Active)
      {
        return;
      }

      var mppFile = TeamSchedulingAppInterop.GetProjectFile();
      if (mppFile == null)
      {
        return;
      }

      // Remove old local-file data and process local-file immediately
      var drive365FileId = TeamSchedulingAppInterop.GetDrive365FileId();
      if (string.IsNullOrEmpty(drive365FileId))
      {
        drive365FileId = "local-file";
      }

      // Force override of the ProjecId to the fetched ProjectById or a new local Id.
      var projectInfo = ProjectFileProcessor.ExtractProjectMetadata(mppFile, TeamSchedulingAppInterop.GetTeamMembersEmail(), drive365FileId);

      // The id is fixed here because the two Deletes below remove the GUID before the Modify is
      // applied, so SetTeamSchedulingData cannot carry the old id over on its own.
      var existingLocalProject = GetProjectByGuid(drive365FileId);
      if (existingLocalProject != null)
      {
        ProjectInfo.SetProjectId(projectInfo, existingLocalProject.Id);
      }
      else
      {
        var nextLocalProjectId = GetNextLocalProjectId();
        ProjectInfo.SetProjectId(projectInfo, nextLocalProjectId);
      }

      var updates = new[]
      {
        new UpdateResponse() { Type = UpdateTypes.Delete, Project = new ProjectInfo() { GUID = drive365FileId } },
        new UpdateResponse() { Type = UpdateTypes.Delete, Project = new ProjectInfo() { GUID = "local-file" } },
        new UpdateResponse() { Type = UpdateTypes.Modify, Project = projectInfo }
      };

      SetTeamSchedulingData(updates);
    }

    public void OnProjectClosed(bool changesWereMade)
    {
      // Note: The data of the closed project is cleared to keep things clean.
      RemoveCurrentProjectInfo();
    }

    private void RemoveCurrentProjectInfo()
    {
      var drive365FileId = TeamSchedulingAppInterop.GetDrive365FileId();
      if (string.IsNullOrEmpty(drive365FileId))
      {
        drive365FileId = "local-file";
      }

      RemoveProjectInfo(drive365FileId);
    }

    /// <summary>
    /// Also drops "local-file", so an unsaved project's entry goes away whatever GUID is passed.
    /// </summary>
    private void RemoveProjectInfo(string fileGuid)
    {
      var updates = new[]
      {
        new UpdateResponse() { Type = UpdateTypes.Delete, Project = new ProjectInfo() { GUID = fileGuid } },
        new UpdateResponse() { Type = UpdateTypes.Delete, Project = new ProjectInfo() { GUID = "local-file" } }
      };

      SetTeamSchedulingData(updates);
    }

    public void OnUpsInfoChanged()
    {
      // Cleared first so that no project of the previous account survives; calendars are rebuilt
      // for the new team list before the forced fetch fills them.
      ClearData();
      
      TeamCalendar.SetTeamMembers(TeamSchedulingAppInterop.GetTeamMembersEmail());

      if (Active)
      {
        TriggerUpdate(true);
      }
    }

    public TaskInfo GetTaskById(int id)
    {
      m_TasksById.TryGetValue(id, out var taskInfo);
      return taskInfo;
    }

    public ProjectInfo GetProjectById(int id)
    {
      m_ProjectsById.TryGetValue(id, out var projectInfo);
      return projectInfo;
    }

    public ProjectInfo GetProjectByGuid(string guid)
    {
      m_ProjectsByGuid.TryGetValue(guid, out var projectInfo);
      return projectInfo;
    }

    private void SetTeamSchedulingData(UpdateResponse[] updates)
    {
      // Clear intermediate data caches and repopulate from 'm_ProjectsByGuid' down below
      m_TasksById.Clear();
      m_ProjectsById.Clear();

      // Updates apply in array order, so a later entry for the same GUID wins; Delete X followed
      // by Modify X leaves only the new X, with the id that X already carries.
      foreach (var update in updates)
      {
        if (update.Type == UpdateTypes.Delete || update.Type == UpdateTypes.Modify)
        {
          if (m_ProjectsByGuid.ContainsKey(update.Project.GUID))
          {
            if (update.Type == UpdateTypes.Modify)
            {
              // Preserve the Ids associated with the new project to keep calendar code stable.  The main
              // downside is calendars could have entries that are invalid which could be cleared out
              // upon background fetch.  But this keeps the code simpler (for now).
              var existingInfo = m_ProjectsByGuid[update.Project.GUID];

              // While a cached project is still at -1, the incoming project keeps its own id;
              // otherwise a Modify arriving with id 12 over cached id 7 is re-keyed to 7, tasks
              // included.
              if (existingInfo.Id != -1)
              {
                ProjectInfo.SetProjectId(update.Project, existingInfo.Id);
              }
            }

            m_ProjectsByGuid.Remove(update.Project.GUID);
          }
        }

        // New and Modify both store the project; a New for a GUID that is already cached replaces
        // it without carrying its id over.
        if (update.Type != UpdateTypes.Delete)
        {
          m_ProjectsByGuid[update.Project.GUID] = update.Project;
        }
      }

      // Second pass to rebuild our dictionaries for faster lookup
      var allProjects = m_ProjectsByGuid.Values.ToArray();
      foreach (var project in allProjects)
      {
        m_ProjectsById[project.Id] = project;

        foreach (var task in project.Tasks)
        {
          m_TasksById[task.Id] = task;
        }
      }

      TeamCalendar.SetTeamSchedulingData(allProjects);

      // Intentionally trigger this before UI refresh.
      DataChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Deactivating always cancels polling but refreshes the screen only if polling was active;
    /// activating starts polling only on a false-to-true change, so setting true twice starts a
    /// single loop.
    /// </summary>
    private static void SetActive(bool active)
    {
      if (!active)
      {
        var wasActive = m_Active;
        m_Active = false;
        Instance.KillPollingUpdatesTask();
        if (wasActive)
        {
          TeamSchedulingAppInterop.RefreshScreen();
        }
      }
      else if (!m_Active && active)
      {
        // Set before starting, because StartPollingUpdates and its loop return at once while
        // Active is false.
        m_Active = true;
        Instance.StartPollingUpdates();
      }
    }
  }
}
