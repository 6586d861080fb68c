namespace Velvario.TeamScheduling.API.Models
{
  /// <summary>
  /// One change to one project. Delete needs only Project.GUID.
  /// </summary>
  public class UpdateResponse
  {
    // Can be: New, Modify, or Delete
    public UpdateTypes Type { get; set; }

    public ProjectInfo Project { get; set; }
  }
}
