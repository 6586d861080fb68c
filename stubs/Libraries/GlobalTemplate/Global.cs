// Stand-in for the maker's account settings library (Velvario.GlobalTemplate.Standard). The
// settings service is a sign-in service and is not rebuilt: the company holidays and each member's
// resource options are held in memory, set by the host (the example) or a test.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UPSClient_PCL.Models.TemplateOptions;

namespace Velvario.GlobalTemplate.Standard
{
  public static class Global
  {
    public static List<Holiday> Holidays { get; } = new List<Holiday>();

    /// <summary>
    /// Keyed by email, in any case.
    /// </summary>
    public static Dictionary<string, ResourceOptions> ResourceOptionsByEmail { get; } =
      new Dictionary<string, ResourceOptions>(StringComparer.OrdinalIgnoreCase);

    public static bool HasSettings { get; private set; }

    public static Holiday[] GetGlobalHolidays()
    {
      return Holidays.ToArray();
    }

    /// <summary>
    /// Empty options for an email without any.
    /// </summary>
    public static ResourceOptions GetResourceOptions(string email)
    {
      return email != null && ResourceOptionsByEmail.TryGetValue(email, out var options) ? options : new ResourceOptions();
    }

    /// <summary>
    /// The settings count as loaded once this ran with an email and a token.
    /// </summary>
    public static Task RefreshSettingsAsync(string email, string token, int retry)
    {
      HasSettings = !string.IsNullOrEmpty(email) && !string.IsNullOrEmpty(token);
      return Task.CompletedTask;
    }
  }
}
