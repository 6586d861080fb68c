/*
 * Runs the host side of the team calendar on a single thread. The main thread drains a
 * HostSynchronizationContext queue, while a background thread reads commands from standard input
 * and posts each one to that queue. Start loads host.json and the plan, wires the interop hooks as
 * lambdas over the m_Host and m_Plan fields, and then raises the account-changed event. Commands
 * reload either field before raising the matching event. Because every posted item runs on the
 * main thread, the fields and the quit flag are read and written there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using UPSClient_PCL.Models.TemplateOptions;
using Velvario.GlobalTemplate.Standard;
using Velvario.MPPPCL.Mpp;

namespace Velvario.TeamScheduling.Example
{
  /// <summary>
  /// Does the host program's part: assigns the hooks, fires the events on its UI thread and prints
  /// what the team calendar answers. Commands on standard input: plan, close, login, quit.
  /// </summary>
  public static class Program
  {
    private static string m_HostPath;

    private static HostSettings m_Host;

    private static MPPFile m_Plan;

    public static int Main(string[] args)
    {
      // Anything other than exactly one argument prints the usage line and exits with code 2.
      if (args.Length != 1)
      {
        Console.Error.WriteLine("usage: dotnet run --project example -- <host.json>");
        return 2;
      }

      // The full path is kept so that LoadPlan can resolve the plan file against the directory
      // holding host.json.
      m_HostPath = Path.GetFullPath(args[0]);
      var context = new HostSynchronizationContext();
      // Making this the current context on the main thread means an await that resumes here is
      // posted back through this queue.
      SynchronizationContext.SetSynchronizationContext(context);
      // Only posted work writes quit, and RunUntil reads it on the same thread, so no lock is
      // used.
      var quit = false;

      // Start is queued before the reader thread exists, so it runs before any command.
      context.Post(_ => Start(), null);
      new Thread(() =>
      {
        string line;
        // End of input, where ReadLine gives null, ends the loop the same way "quit" does.
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
          // The variable is declared inside the loop, so each posted lambda captures its own
          // command.
          var command = line.Trim();
          context.Post(_ => Run(command), null);
        }

        // This item is queued behind every command posted so far, so those run first. It turns the
        // schedule off before RunUntil sees quit and returns.
        context.Post(_ =>
        {
          TeamWorkSchedule.Active = false;
          quit = true;
        }, null);
      }) { IsBackground = true }.Start();

      context.RunUntil(() => quit);
      return 0;
    }

    private static void Start()
    {
      // LoadHost has to run first because LoadPlan reads m_Host.PlanFile.
      LoadHost();
      m_Plan = LoadPlan();

      // The hooks read the fields each time they are called, so later reloads by "login" or "plan"
      // are seen without assigning the hooks again.
      TeamSchedulingAppInterop.GetUseBetaServices = () => m_Host.UseBetaServices;
      TeamSchedulingAppInterop.GetUpsEmail = () => m_Host.Email;
      TeamSchedulingAppInterop.GetUpsToken = () => m_Host.Token;
      TeamSchedulingAppInterop.GetTeamMembersEmail = () => m_Host.TeamMembers;
      TeamSchedulingAppInterop.GetDrive365FileId = () => m_Host.Drive365FileId;
      TeamSchedulingAppInterop.GetProjectFile = () => m_Plan;
      TeamSchedulingAppInterop.RefreshScreen = () => PrintScreen("RefreshScreen");
      TeamWorkSchedule.Instance.DataChanged += (sender, e) => PrintScreen("DataChanged");

      // The event is raised only after every hook is in place, because handlers may call them.
      TeamWorkSchedule.Instance.OnUpsInfoChanged();
      TeamWorkSchedule.Active = true;
    }

    private static void Run(string command)
    {
      switch (command)
      {
        case "plan":
          // The new plan is stored before the event, so GetProjectFile already returns it to
          // handlers.
          m_Plan = LoadPlan();
          TeamWorkSchedule.Instance.OnLocalProjectChanged();
          break;
        case "close":
          // The event is raised while m_Plan still holds the closing plan, which GetProjectFile
          // returns until the next line clears it.
          TeamWorkSchedule.Instance.OnProjectClosed(false);
          m_Plan = null;
          break;
        case "login":
          LoadHost();
          TeamWorkSchedule.Instance.OnUpsInfoChanged();
          break;
        default:
          Console.WriteLine("commands: plan, close, login, quit");
          break;
      }
    }

    /// <summary>
    /// Reads host.json and loads its holidays and time off into the account settings.
    /// </summary>
    private static void LoadHost()
    {
      m_Host = JsonConvert.DeserializeObject<HostSettings>(File.ReadAllText(m_HostPath));
      // Lower-casing makes PrintScreen query and print every member in lower case.
      m_Host.TeamMembers = m_Host.TeamMembers.Select(email => email.ToLower()).ToArray();

      // Clearing first makes a reload replace the holidays instead of adding to them.
      Global.Holidays.Clear();
      Global.Holidays.AddRange(m_Host.Holidays);
      // Clearing drops time off for members no longer listed in host.json.
      Global.ResourceOptionsByEmail.Clear();
      foreach (var timeOff in m_Host.TimeOff)
      {
        Global.ResourceOptionsByEmail[timeOff.Key] = new ResourceOptions() { TimeOff = timeOff.Value };
      }
    }

    private static MPPFile LoadPlan()
    {
      // A relative PlanFile resolves next to host.json. A rooted one replaces the directory in
      // Path.Combine.
      var planPath = Path.Combine(Path.GetDirectoryName(m_HostPath), m_Host.PlanFile);
      return JsonConvert.DeserializeObject<MPPFile>(File.ReadAllText(planPath));
    }

    private static void PrintScreen(string reason)
    {
      var teamCalendar = TeamWorkSchedule.Instance.TeamCalendar;
      var planName = m_Plan == null ? "no plan open" : "plan " + m_Plan.ProjectHeader.ProjectTab;
      Console.WriteLine($"== {reason}: {m_Host.Days} days from {m_Host.FirstDay:yyyy-MM-dd}, {planName}");

      foreach (var email in m_Host.TeamMembers)
      {
        Console.WriteLine(email);
        for (var i = 0; i < m_Host.Days; i++)
        {
          var day = m_Host.FirstDay.AddDays(i);
          var status = teamCalendar.GetDayStatus(email, day, out var details);
          // Multi-line details are trimmed, blank lines dropped and the rest joined on one line
          // with " / ".
          var detailLines = details.Split('\n').Select(detail => detail.Trim()).Where(detail => detail.Length > 0);
          Console.WriteLine($"  {day:ddd yyyy-MM-dd}  {status,-13} {string.Join(" / ", detailLines)}");
        }

        var memberCalendar = teamCalendar.GetTeamMemberCalendar(email);
        // A member without a calendar gives null here and prints no overallocation lines.
        foreach (var interval in memberCalendar?.GetOverallocationIntervals() ?? new TeamMemberWorkScheduleCalendar.DateRange[0])
        {
          Console.WriteLine($"  overallocated {interval.Start:yyyy-MM-dd} to {interval.Finish:yyyy-MM-dd}");
        }
      }
    }

    /// <summary>
    /// What the host knows: the account, the team, the open plan's drive file id, the account
    /// settings, the days to show and the plan file (relative to host.json).
    /// </summary>
    private sealed class HostSettings
    {
      public string Email { get; set; }

      public string Token { get; set; }

      public bool UseBetaServices { get; set; }

      public string[] TeamMembers { get; set; }

      public string Drive365FileId { get; set; }

      /// <summary>
      /// When the key is absent from the JSON, the empty list is kept, so LoadHost can add from it.
      /// </summary>
      public List<Holiday> Holidays { get; set; } = new List<Holiday>();

      public Dictionary<string, List<Holiday>> TimeOff { get; set; } = new Dictionary<string, List<Holiday>>();

      public DateTime FirstDay { get; set; }

      public int Days { get; set; }

      public string PlanFile { get; set; }
    }
  }
}
