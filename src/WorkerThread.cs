using System.Threading;

namespace Rendario.Mail
{
	public enum WaitResult
	{
		Stop,
		WakeUp,
		Timeout
	}

	/// <summary>
	/// A thread that sleeps until it is woken up or stopped.
	/// </summary>
	public class WorkerThread : Stoppable
	{
		private readonly AutoResetEvent wakeUpEvent = new AutoResetEvent(false);
		private Thread thread;

		public void Start(ThreadStart inThreadStart)
		{
			ResetStop();
			thread = new Thread(inThreadStart);
			thread.IsBackground = true;
			thread.Start();
		}

		public void WakeUp()
		{
			wakeUpEvent.Set();
		}

		public WaitResult WaitStopOrWakeUp()
		{
			return WaitStopOrWakeUp(Timeout.Infinite);
		}

		public WaitResult WaitStopOrWakeUp(int millisecondsTimeout)
		{
			// The stop signal comes first, so a stop wins over a wake-up set at the same time.
			switch (WaitHandle.WaitAny(new WaitHandle[] { stopEvent, wakeUpEvent }, millisecondsTimeout))
			{
				case 0:
					return WaitResult.Stop;
				case 1:
					return WaitResult.WakeUp;
				default:
					return WaitResult.Timeout;
			}
		}

		public bool Join(int millisecondsTimeout)
		{
			return thread == null || thread.Join(millisecondsTimeout);
		}

		public void Stop()
		{
			Stop(Timeout.Infinite, false);
		}

		public void Stop(int millisecondsTimeout, bool abortOnTimeout)
		{
			SetStop();
			if (!Join(millisecondsTimeout) && abortOnTimeout)
			{
				thread.Abort();
			}
		}
	}
}
