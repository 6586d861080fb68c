using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Velvario.TeamScheduling.Example
{
  /// <summary>
  /// The host's UI thread: work posted from any thread runs, in order, on the thread that calls
  /// RunUntil.
  /// </summary>
  public sealed class HostSynchronizationContext : SynchronizationContext
  {
    private readonly BlockingCollection<Action> m_Queue = new BlockingCollection<Action>();

    public override void Post(SendOrPostCallback callback, object state)
    {
      m_Queue.Add(() => callback(state));
    }

    /// <summary>
    /// Runs posted work until done() is true, waiting for more while it is not.
    /// </summary>
    public void RunUntil(Func<bool> done)
    {
      while (!done())
      {
        m_Queue.Take()();
      }
    }
  }
}
