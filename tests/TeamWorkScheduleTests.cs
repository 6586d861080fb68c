/*
 * These tests drive the process-wide TeamWorkSchedule through the static TeamSchedulingAppInterop
 * hooks and point it at a local TeamSchedulingServer through the TEAMSCHEDULING_API_HOST variable
 * and a projects.json file. The constructor writes two server plans, starts the server and
 * installs hooks that read mutable fields, so a test changes what the schedule sees by setting
 * those fields. StartPolling, PollAgain, Pump and Drain run work posted to the test's
 * HostSynchronizationContext until a condition holds or 20 seconds pass. Dispose switches the
 * schedule off and drains before it unhooks, restores the variable and deletes the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using Velvario.MPPPCL.Mpp;
using Velvario.TeamScheduling.API.Models;
using Velvario.TeamScheduling.Example;
using Velvario.TeamScheduling.Models;
using Velvario.TeamScheduling.Stubs;
using Xunit;
using static Velvario.TeamScheduling.Tests.Plans;

namespace Velvario.TeamScheduling.Tests
{
  /// <summary>
  /// Drives TeamWorkSchedule as the host does, on a UI thread of the test's own, against the
  /// service stand-in on a free loopback port. Each test leaves it inactive.
  /// </summary>
  public class TeamWorkScheduleTests : HostHooksTest
  {
    private const string Ann = "ann@example.com";
    private const string Bob = "bob@example.com";

    /// <summary>
    /// Holds projects.json and is deleted recursively in Dispose.
    /// </summary>
    private readonly string m_Folder = Directory.CreateTempSubdirectory("teamscheduling").FullName;
    /// <summary>
    /// The server writes one line per request here; ServerRequests splits it so tests can count
    /// requests and check each one's method, path, sender and New/Modify/Delete counts.
    /// </summary>
    private readonly StringWriter m_ServerLog = new StringWriter();
    private readonly TeamSchedulingServer m_Server;
    /// <summary>
    /// Kept so Dispose can put the process-wide variable back.
    /// </summary>
    private readonly string m_PreviousApiHost = Environment.GetEnvironmentVariable("TEAMSCHEDULING_API_HOST");
    private readonly HostSynchronizationContext m_Context = new HostSynchronizationContext();

    /// <summary>
    /// Read on every call of the GetUpsEmail hook, so setting it to null in a test takes effect at
    /// the next poll.
    /// </summary>
    private string m_Email = "lead@example.com";
    private bool m_UseBeta;
    private string[] m_Team = { Ann, Bob };
    private string m_DriveFileId = "";
    /// <summary>
    /// The open plan puts Ann on task 2 from Day(3) to Day(4) at 0.5 peak units.
    /// </summary>
    private MPPFile m_Plan = Plan("Mobile app", Assign(Ann, Task(2, "API design"), Day(3), Day(4), 0.5));
    /// <summary>
    /// Incremented by the RefreshScreen hook; Pump conditions wait for it to reach one per expected
    /// forced update.
    /// </summary>
    private int m_Refreshes;
    private int m_DataChanges;

    public TeamWorkScheduleTests()
    {
      // Both server plans assign Day(1) to Day(2): Ann on drive-a's Design review, Bob on
      // drive-b's Cabling.
      WriteServerPlans(ServerPlan("drive-a", 101, "Website", 1011, "Design review", Ann), ServerPlan("drive-b", 102, "Data center", 1021, "Cabling", Bob));
      // Binding to port 0 makes the OS choose a free loopback port, and the listener is stopped so
      // the server can bind it.
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      var port = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      m_Server = new TeamSchedulingServer(Path.Combine(m_Folder, "projects.json"), port, m_ServerLog);
      m_Server.Start();
      Environment.SetEnvironmentVariable("TEAMSCHEDULING_API_HOST", $"http://127.0.0.1:{port}");

      // Each hook is a lambda over a field, not a copy of its value, so later field changes reach
      // the schedule.
      TeamSchedulingAppInterop.GetUseBetaServices = () => m_UseBeta;
      TeamSchedulingAppInterop.GetUpsEmail = () => m_Email;
      TeamSchedulingAppInterop.GetUpsToken = () => "token";
      TeamSchedulingAppInterop.GetTeamMembersEmail = () => m_Team;
      TeamSchedulingAppInterop.GetDrive365FileId = () => m_DriveFileId;
      TeamSchedulingAppInterop.GetProjectFile = () => m_Plan;
      TeamSchedulingAppInterop.RefreshScreen = () => m_Refreshes++;
      TeamWorkSchedule.Instance.DataChanged += OnDataChanged;
      // The instance is process-wide, so its data is cleared before each test runs.
      TeamWorkSchedule.Instance.ClearData();
    }

    private static TeamWorkSchedule Schedule => TeamWorkSchedule.Instance;

    /// <summary>
    /// RemoveEmptyEntries drops the empty part after the log's final newline.
    /// </summary>
    private string[] ServerRequests => m_ServerLog.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries);

    [Fact]
    public void PollBringsTheServersPlansAndTheOpenPlanIntoTheTeamCalendar()
    {
      StartPolling();

      Assert.True(m_DataChanges > 0);
      Assert.Equal(DayStatusValues.Assigned, Schedule.TeamCalendar.GetDayStatus(Ann, Day(1), out var details));
      // The expected text is the plan name, then the task indented four spaces; the replace makes
      // it match on any platform's newline.
      Assert.Equal("Website\r\n    Design review\r\n".Replace("\r\n", Environment.NewLine), details);
      Assert.Equal(DayStatusValues.Assigned, Schedule.TeamCalendar.GetDayStatus(Ann, Day(3), out details));
      Assert.Contains("Mobile app", details);
      Assert.Contains("API design", details);
      Assert.Equal(DayStatusValues.Assigned, Schedule.TeamCalendar.GetDayStatus(Bob, Day(1), out details));
      Assert.Contains("Cabling", details);
      Assert.Equal("Website", Schedule.GetProjectById(Schedule.GetProjectByGuid("drive-a").Id).Name);
      Assert.Equal("Design review", Schedule.GetTaskById(1011).Name);
      // With no drive file id, the open plan is found under "local-file" with id -1.
      Assert.Equal(-1, Schedule.GetProjectByGuid("local-file").Id);
      var request = Assert.Single(ServerRequests);
      Assert.StartsWith("POST /ups/api/TeamScheduling/GetUpdates from lead@example.com", request);
      // The first poll reports both server plans as new.
      Assert.EndsWith("2 New, 0 Modify, 0 Delete", request);
    }

    [Fact]
    public void LaterPollAppliesModifyAndDeleteFromTheBetaEndpoint()
    {
      StartPolling();
      var modified = ServerPlan("drive-a", 101, "Website v2", 1011, "Design review", Ann);
      // An UpdatedAt one hour ahead, and drive-b left out of the file, give the next poll one
      // modify and the deletes.
      modified.UpdatedAt = DateTime.UtcNow.AddHours(1);
      WriteServerPlans(modified);
      m_UseBeta = true;

      PollAgain(() => Schedule.GetProjectByGuid("drive-b") == null);

      Assert.Equal(101, Schedule.GetProjectByGuid("drive-a").Id);
      Assert.Equal(DayStatusValues.Assigned, Schedule.TeamCalendar.GetDayStatus(Ann, Day(1), out var details));
      Assert.StartsWith("Website v2", details);
      Assert.Equal(DayStatusValues.Free, Schedule.TeamCalendar.GetDayStatus(Bob, Day(1), out _));
      Assert.StartsWith("POST /upsbeta/api/TeamScheduling/GetUpdates", ServerRequests[1]);
      Assert.EndsWith("0 New, 1 Modify, 2 Delete", ServerRequests[1]);
    }

    [Fact]
    public void PollWithoutCredentialsMakesNoRequestAndClearsNothing()
    {
      StartPolling();
      m_Email = null;
      var dataChanges = m_DataChanges;

      // A data change shows that the poll ran; the single request and the kept data show that it
      // neither sent nor cleared anything.
      PollAgain(() => m_DataChanges > dataChanges);

      Assert.Single(ServerRequests);
      Assert.NotNull(Schedule.GetProjectByGuid("drive-a"));
      Assert.Equal(DayStatusValues.Assigned, Schedule.TeamCalendar.GetDayStatus(Ann, Day(3), out _));
    }

    [Fact]
    public void LocalEditKeepsThePlansIdOrTakesANewLocalOne()
    {
      StartPolling();
      m_DriveFileId = "drive-moved";
      m_Plan = Plan("Mobile app", Assign(Ann, Task(2, "API design v2"), Day(5), Day(6)));

      Schedule.OnLocalProjectChanged();

      Assert.Null(Schedule.GetProjectByGuid("local-file"));
      // A new drive id removes the "local-file" entry, gives the plan the next local id, -2, and
      // frees Ann's Day(3).
      Assert.Equal(-2, Schedule.GetProjectByGuid("drive-moved").Id);
      Assert.Equal(DayStatusValues.Free, Schedule.TeamCalendar.GetDayStatus(Ann, Day(3), out _));

      // An in-place edit under the same drive id keeps id -2.
      m_Plan.Assignments[0].Task.Name = "API design v3";
      Schedule.OnLocalProjectChanged();

      Assert.Equal(-2, Schedule.GetProjectByGuid("drive-moved").Id);
      Assert.Equal(DayStatusValues.Assigned, Schedule.TeamCalendar.GetDayStatus(Ann, Day(5), out var details));
      Assert.Contains("API design v3", details);
      Assert.Single(ServerRequests);

      var dataChanges = m_DataChanges;
      // A later poll leaves the local id unchanged.
      PollAgain(() => m_DataChanges > dataChanges);

      Assert.Equal(-2, Schedule.GetProjectByGuid("drive-moved").Id);
    }

    [Fact]
    public void ClosingThePlanDropsItsData()
    {
      StartPolling();
      var dataChanges = m_DataChanges;

      Schedule.OnProjectClosed(false);

      // Closing raises DataChanged exactly once.
      Assert.Equal(dataChanges + 1, m_DataChanges);
      Assert.Null(Schedule.GetProjectByGuid("local-file"));
      Assert.NotNull(Schedule.GetProjectByGuid("drive-a"));
      Assert.Equal(DayStatusValues.Free, Schedule.TeamCalendar.GetDayStatus(Ann, Day(3), out _));
    }

    [Fact]
    public void SignInChangeRebuildsTheTeamCalendarsWithAForcedUpdate()
    {
      m_Team = new[] { Ann };
      StartPolling();
      Assert.Null(Schedule.TeamCalendar.GetTeamMemberCalendar(Bob));

      m_Team = new[] { Bob };
      Schedule.OnUpsInfoChanged();
      // The second refresh marks the forced update after the sign-in change, which is the second
      // request.
      Pump(() => m_Refreshes == 2);

      Assert.Null(Schedule.TeamCalendar.GetTeamMemberCalendar(Ann));
      Assert.Equal(DayStatusValues.Assigned, Schedule.TeamCalendar.GetDayStatus(Bob, Day(1), out _));
      Assert.Equal(2, ServerRequests.Length);
    }

    [Fact]
    public void DeactivatingStopsPollingAndRefreshesTheScreenOnce()
    {
      StartPolling();

      // Deactivating twice, and the calls after it, are expected to add only one refresh and no
      // request or local plan.
      TeamWorkSchedule.Active = false;
      TeamWorkSchedule.Active = false;
      Schedule.OnUpsInfoChanged();
      Schedule.OnLocalProjectChanged();
      // Lets anything these calls posted run before the asserts.
      Drain();

      Assert.Equal(2, m_Refreshes);
      Assert.Single(ServerRequests);
      Assert.Null(Schedule.GetProjectByGuid("local-file"));
    }

    public override void Dispose()
    {
      // Deactivating and draining come first so that no posted work runs after the hooks are
      // restored and the server is disposed.
      TeamWorkSchedule.Active = false;
      Drain();
      TeamWorkSchedule.Instance.DataChanged -= OnDataChanged;
      Environment.SetEnvironmentVariable("TEAMSCHEDULING_API_HOST", m_PreviousApiHost);
      m_Server.Dispose();
      Directory.Delete(m_Folder, true);
      base.Dispose();
    }

    /// <summary>
    /// Makes the test's context the UI thread (xunit sets its own before each test), switches
    /// polling on, and waits for the forced update of a sign-in.
    /// </summary>
    private void StartPolling()
    {
      SynchronizationContext.SetSynchronizationContext(m_Context);
      // A current last update keeps the loop from polling on its own, so only the sign-in's forced
      // update makes a request.
      SetLastUpdate(DateTime.UtcNow);
      TeamWorkSchedule.Active = true;
      Schedule.OnUpsInfoChanged();
      Pump(() => m_Refreshes == 1);
    }

    /// <summary>
    /// Restarts the poll loop as if its minute had passed, and waits until done() is true.
    /// </summary>
    private void PollAgain(Func<bool> done)
    {
      TeamWorkSchedule.Active = false;
      // Draining lets the stopped loop finish, so the restart begins a fresh loop.
      Drain();
      SetLastUpdate(DateTime.MinValue);
      TeamWorkSchedule.Active = true;
      Pump(done);
    }

    private static void SetLastUpdate(DateTime lastUpdate)
    {
      typeof(TeamWorkSchedule).GetProperty(nameof(TeamWorkSchedule.LastUpdate)).SetValue(Schedule, lastUpdate);
    }

    private void Pump(Func<bool> done)
    {
      var timedOut = false;
      // The timer posts the flag onto the context, so it is set on the thread that reads it and
      // RunUntil wakes even when nothing else is posted.
      using (new Timer(_ => m_Context.Post(__ => timedOut = true, null), null, TimeSpan.FromSeconds(20), Timeout.InfiniteTimeSpan))
      {
        m_Context.RunUntil(() => done() || timedOut);
      }

      // Re-checks done so that a timeout fails the test with "timed out".
      Assert.True(done(), "timed out");
    }

    /// <summary>
    /// Runs what is already posted to the test's UI thread.
    /// </summary>
    private void Drain()
    {
      var drained = false;
      // The marker runs after what was posted before it, so pumping until it runs drains that
      // earlier work.
      m_Context.Post(_ => drained = true, null);
      Pump(() => drained);
    }

    private void OnDataChanged(object sender, EventArgs e)
    {
      m_DataChanges++;
    }

    private void WriteServerPlans(params ProjectInfo[] plans)
    {
      // This file's path is passed to the server in the constructor.
      File.WriteAllText(Path.Combine(m_Folder, "projects.json"), JsonConvert.SerializeObject(plans));
    }

    private static ProjectInfo ServerPlan(string guid, int id, string name, int taskId, string taskName, string email)
    {
      return new ProjectInfo()
      {
        Id = id,
        GUID = guid,
        Name = name,
        UpdatedAt = DateTime.UtcNow.AddDays(-2),
        Tasks = new[] { new TaskInfo() { Id = taskId, Name = taskName, TeamProjectId = id, HasAssignments = true } },
        Assignments = new[] { new AssignmentInfo() { Email = email, TeamTaskId = taskId, StartDate = Day(1), FinishDate = Day(2), Peak = 1.0 } }
      };
    }

    private static DateTime Day(int days)
    {
      // Midnight local time, days days after today; negative values go back.
      return DateTime.Today.AddDays(days);
    }
  }
}
