/*
 * Request body that TeamSchedulingClient serializes to JSON when it asks the service for project
 * updates.
 */
using System;

namespace Velvario.TeamScheduling.API.Models
{
  public class GetUpdatesRequest
  {
    public string Email { get; set; }

    public string Token { get; set; }

    public DateTime LastUpdate { get; set; }

    public string[] CurrentFileIds { get; set; }
  }
}
