/*
 * A one-shot or repeating timer on the thread pool that calls an action, or a (sender, args)
 * handler, after the given seconds. Dispose stops it; a call already running finishes.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
	/** SOLNOTECTimer *****************************************************************/
	/// <summary>
	/// support: timer
	/// </summary>
	public class SOLNOTECTimer : IDisposable
	{
		private readonly Timer _timer;

		public SOLNOTECTimer(Action action, double seconds, bool repeat, bool immediate)
		{
			_timer = start(action, seconds, repeat, immediate);
		}

		public SOLNOTECTimer(EventHandler handler, double seconds, bool repeat, bool immediate)
		{
			_timer = start(() => handler(this, EventArgs.Empty), seconds, repeat, immediate);
		}

		/// <summary>
		/// With immediate, the first call comes at once and the next ones after seconds.
		/// </summary>
		private static Timer start(Action action, double seconds, bool repeat, bool immediate)
		{
			long ms = (long)Math.Max(1, seconds * 1000);
			return new Timer(_ => action(), null, immediate ? 0 : ms, repeat ? ms : Timeout.Infinite);
		}

		public void Dispose()
		{
			_timer.Dispose();
		}
	}
}
