// Stand-in for the team scheduling service: answers GetUpdates on 127.0.0.1 from a JSON file of
// plans (ProjectInfo[]), read again on every request.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Velvario.TeamScheduling.API.Models;

namespace Velvario.TeamScheduling.Stubs
{
  public sealed class TeamSchedulingServer : IDisposable
  {
    private readonly HttpListener m_Listener = new HttpListener();

    private readonly string m_ProjectsPath;

    private readonly TextWriter m_Log;

    public TeamSchedulingServer(string projectsPath, int port, TextWriter log)
    {
      m_ProjectsPath = projectsPath;
      m_Log = TextWriter.Synchronized(log);
      m_Listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    /// <summary>
    /// dotnet run --project stubs/TeamSchedulingServer -- &lt;projects.json&gt; [port]
    /// </summary>
    public static void Main(string[] args)
    {
      var port = args.Length > 1 ? int.Parse(args[1]) : 5080;
      using (var server = new TeamSchedulingServer(args[0], port, Console.Out))
      {
        server.Start();
        Console.WriteLine($"Team scheduling stand-in on http://127.0.0.1:{port}/ serving {args[0]}");
        Thread.Sleep(Timeout.Infinite);
      }
    }

    public void Start()
    {
      m_Listener.Start();
      Task.Run(ServeAsync);
    }

    public void Dispose()
    {
      m_Listener.Close();
    }

    private async Task ServeAsync()
    {
      while (m_Listener.IsListening)
      {
        HttpListenerContext context;
        try
        {
          context = await m_Listener.GetContextAsync();
        }
        catch (Exception)
        {
          // The listener was closed.
          return;
        }

        using (var response = context.Response)
        {
          try
          {
            Answer(context.Request, response);
          }
          catch (Exception ex)
          {
            response.StatusCode = 500;
            m_Log.WriteLine($"{context.Request.Url.AbsolutePath}: 500 {ex.Message}");
          }
        }
      }
    }

    private void Answer(HttpListenerRequest httpRequest, HttpListenerResponse response)
    {
      var path = httpRequest.Url.AbsolutePath;
      if (httpRequest.HttpMethod != "POST" ||
          (path != "/ups/api/TeamScheduling/GetUpdates" && path != "/upsbeta/api/TeamScheduling/GetUpdates"))
      {
        response.StatusCode = 404;
        m_Log.WriteLine($"{httpRequest.HttpMethod} {path}: 404");
        return;
      }

      var request = JsonConvert.DeserializeObject<GetUpdatesRequest>(new StreamReader(httpRequest.InputStream).ReadToEnd());
      if (string.IsNullOrEmpty(request?.Email) || string.IsNullOrEmpty(request.Token))
      {
        response.StatusCode = 401;
        m_Log.WriteLine($"POST {path}: 401 no email or token");
        return;
      }

      var updates = GetUpdates(request);
      var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(updates));
      response.ContentType = "application/json";
      response.OutputStream.Write(body, 0, body.Length);

      m_Log.WriteLine($"POST {path} from {request.Email}, last update {request.LastUpdate:o}, " +
                      $"holding [{string.Join(", ", request.CurrentFileIds ?? new string[0])}]: " +
                      string.Join(", ", Enum.GetValues(typeof(UpdateTypes)).Cast<UpdateTypes>()
                        .Select(type => $"{updates.Count(update => update.Type == type)} {type}")));
    }

    /// <summary>
    /// New for each stored plan the caller does not hold, Modify for each one it holds that was
    /// updated after its last update, Delete for each one it holds that the file no longer has.
    /// </summary>
    private UpdateResponse[] GetUpdates(GetUpdatesRequest request)
    {
      var projects = JsonConvert.DeserializeObject<ProjectInfo[]>(File.ReadAllText(m_ProjectsPath));
      var held = request.CurrentFileIds ?? new string[0];
      var lastUpdate = request.LastUpdate.ToUniversalTime();

      var newOrModified = projects
        .Where(project => !held.Contains(project.GUID) || project.UpdatedAt.ToUniversalTime() > lastUpdate)
        .Select(project => new UpdateResponse()
        {
          Type = held.Contains(project.GUID) ? UpdateTypes.Modify : UpdateTypes.New,
          Project = project
        });

      var deleted = held
        .Where(guid => projects.All(project => project.GUID != guid))
        .Select(guid => new UpdateResponse() { Type = UpdateTypes.Delete, Project = new ProjectInfo() { GUID = guid } });

      return newOrModified.Concat(deleted).ToArray();
    }
  }
}
