// Stand-in for the models of the maker's account settings library (UPSClient_PCL): holidays and a
// member's resource options.
using System.Collections.Generic;

namespace UPSClient_PCL.Models.TemplateOptions
{
  /// <summary>
  /// A company holiday or a member's time off. The dates are date strings; Yearly is "yes" for
  /// every year.
  /// </summary>
  public class Holiday
  {
    public string Name { get; set; }

    public string StartDate { get; set; }

    public string EndDate { get; set; }

    public string Yearly { get; set; }
  }

  public class ResourceOptions
  {
    public List<Holiday> TimeOff { get; set; } = new List<Holiday>();
  }
}
