// Stand-in for the maker's plan-file library (Velvario.MPPPCL): its list type and its local error
// log.
using System;

namespace Velvario.MPPPCL.Support.Collections
{
  /// <summary>
  /// A plain non-generic list.
  /// </summary>
  public class ArrayList : System.Collections.ArrayList
  {
  }
}

namespace Velvario.MPPPCL.src.support.Tracking
{
  public static class Tracking
  {
    /// <summary>
    /// Writes the error to the local log, here standard error.
    /// </summary>
    public static void WriteLocalLogError(Exception exception, object context)
    {
      Console.Error.WriteLine("Error: " + exception.Message);
    }
  }
}
