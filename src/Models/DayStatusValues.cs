namespace Velvario.TeamScheduling.Models
{
  /// <summary>
  /// Day states returned by the calendar for display.
  /// </summary>
  public enum DayStatusValues
  {
    NotSet = 0, // NotSet just means no bar status
    Free,
    Assigned,
    NonWorking,
    TimeOff,
    Overallocated
  }
}
