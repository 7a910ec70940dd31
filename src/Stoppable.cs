using System.Threading;

namespace Rendario.Mail
{
	/// <summary>
	/// A stop signal: once set, IsStopped answers true and every wait on it ends at once.
	/// </summary>
	public class Stoppable
	{
		protected readonly ManualResetEvent stopEvent = new ManualResetEvent(false);

		public void ResetStop()
		{
			stopEvent.Reset();
		}

		public void SetStop()
		{
			stopEvent.Set();
		}

		public bool IsStopped()
		{
			return stopEvent.WaitOne(0);
		}

		public bool WaitStopped(int millisecondsTimeout)
		{
			return stopEvent.WaitOne(millisecondsTimeout);
		}
	}
}
