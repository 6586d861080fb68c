/*
 * Posts the stored account email and token, the ids of projects already held and a last-update
 * time to the team scheduling service, and returns the project updates it answers with. The
 * endpoint is either the live or the beta one, and its scheme and host can be replaced from an
 * environment variable. One HttpClient is shared by all calls.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Velvario.TeamScheduling.API.Models;
using Newtonsoft.Json;

namespace Velvario.TeamScheduling.API
{
  internal class TeamSchedulingClient
  {
    private const string LiveApiEndpoint = @"https://teamplanner.example/ups/api/TeamScheduling/GetUpdates";

    private const string BetaApiEndpoint = @"https://teamplanner.example/upsbeta/api/TeamScheduling/GetUpdates";

    private static readonly HttpClient m_HttpClient = new HttpClient();

    /// <summary>
    /// Reads the beta flag on every call, so a change to it applies to the next request.
    /// </summary>
    private static string GetApiEndpoint()
    {
      if (TeamSchedulingAppInterop.GetUseBetaServices())
      {
        return WithApiHost(BetaApiEndpoint);
      }

      return WithApiHost(LiveApiEndpoint);
    }

    /// <summary>
    /// The TEAMSCHEDULING_API_HOST setting (for example http://127.0.0.1:5080), when set, replaces
    /// the scheme and host of the endpoint; its path stays.
    /// </summary>
    private static string WithApiHost(string endpoint)
    {
      var apiHost = Environment.GetEnvironmentVariable("TEAMSCHEDULING_API_HOST");
      return string.IsNullOrEmpty(apiHost) ? endpoint : apiHost.TrimEnd('/') + new Uri(endpoint).AbsolutePath;
    }

    public static async Task<UpdateResponse[]> GetTeamSchedulingUpdates(string[] currentProjectIds, DateTime lastUpdate)
    {
      var upsEmail = TeamSchedulingAppInterop.GetUpsEmail();
      var upsToken = TeamSchedulingAppInterop.GetUpsToken();

      // Without both credentials no request is sent, and callers get an empty array that changes
      // nothing.
      if (string.IsNullOrEmpty(upsEmail) || string.IsNullOrEmpty(upsToken))
      {
        return new UpdateResponse[0];
      }

      var getUpdatesRequest = new GetUpdatesRequest()
      {
        Email = upsEmail,
        Token = upsToken,
        LastUpdate = lastUpdate,
        CurrentFileIds = currentProjectIds
      };

      var jsonString = JsonConvert.SerializeObject(getUpdatesRequest);

      var content = new StringContent(jsonString, Encoding.UTF8, "application/json");

      var response = await m_HttpClient.PostAsync(GetApiEndpoint(), content);

      // A non-success status throws HttpRequestException, which PerformUpdateAsync in
      // TeamWorkSchedule catches and ignores.
      response.EnsureSuccessStatusCode();

      var responseJson = await response.Content.ReadAsStringAsync();

      var updates = JsonConvert.DeserializeObject<UpdateResponse[]>(responseJson);

      return updates;
    }
  }
}
