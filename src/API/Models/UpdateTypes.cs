/*
 * Kinds of change that an update applies to the cached projects.
 */
namespace Velvario.TeamScheduling.API.Models
{
  public enum UpdateTypes
  {
    New,
    Modify,
    Delete
  }
}
