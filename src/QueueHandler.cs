using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Rendario.Mail
{
	// New mail job handling signature
	public delegate void NewJobHandler(MailJob mailJob, string fileName);

	// Mail job queue handler class
	public class QueueHandler : WorkerThread
	{
		/// <summary>
		/// Pairs each job with its file name; the file name is the key used to drop duplicates.
		/// </summary>
		private Queue<KeyValuePair<MailJob, string>> jobsQueue;
		private readonly ILogger logger;
		private NewJobHandler newJobHandler;
		private bool isStarted;
		// The file name of the job in hand, until the next job is taken from the queue
		private string currentFileName;

		public QueueHandler(ILogger inLogger)
		{
			jobsQueue = new Queue<KeyValuePair<MailJob, string>>();
			logger = inLogger ?? new SilentLogger();
		}

		public ILogger Logger
		{
			get
			{
				return logger;
			}
		}

		// Call this method to start the handler
		public void Start(NewJobHandler inNewJobHandler)
		{
			if (isStarted)
			{
				throw new QueueServerException(GetType().Name + " already started");
			}
			newJobHandler = inNewJobHandler;
			Start(ThreadStart);
			isStarted = true;
		}

		// Call this method to request the thread to enqueue new mail job
		public void Enqueue(MailJob mailJob, string fileName)
		{
			if (!isStarted)
			{
				return;
			}
			lock (jobsQueue)
			{
				// The folder rescan reports the same file again while it is still queued or in hand; a
				// file name already in the queue or in hand, compared ignoring case, is not added twice.
				if (fileName.Equals(currentFileName, StringComparison.OrdinalIgnoreCase))
				{
					return;
				}
				foreach (KeyValuePair<MailJob, string> element in jobsQueue)
				{
					if (element.Value.Equals(fileName, StringComparison.OrdinalIgnoreCase))
					{
						return;
					}
				}
				jobsQueue.Enqueue(new KeyValuePair<MailJob, string>(mailJob, fileName));
			}
			// Wakes the worker outside the lock, so the worker can take the queue lock at once.
			WakeUp();
			Logger.Log(LogLevel.Verbose, "Mail job enqueued ({0}).", Path.GetFileName(fileName));
		}

		// Call this method to stop the handler
		public void Stop(int millisecondsTimeout)
		{
			if (isStarted)
			{
				Stop(millisecondsTimeout, true);
				lock (jobsQueue)
				{
					jobsQueue.Clear();
				}
				isStarted = false;
			}
		}

		// Call this method to request the thread to stop
		public void StopAsync()
		{
			if (isStarted)
			{
				SetStop();
			}
		}

		// Call this method to wait until the thread stopped
		public bool WaitStopped(int millisecondsTimeout)
		{
			if (Join(millisecondsTimeout))
			{
				lock (jobsQueue)
				{
					jobsQueue.Clear();
				}
				isStarted = false;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Drains the whole queue on each wake-up, then sleeps until the next wake-up or stop.
		/// </summary>
		private void ThreadStart()
		{
			try
			{
				do
				{
					while (true)
					{
						// Retrieve mail job from queue
						KeyValuePair<MailJob, string>? element = null;
						lock (jobsQueue)
						{
							currentFileName = null;
							if (jobsQueue.Count > 0)
							{
								element = jobsQueue.Dequeue();
								currentFileName = element.Value.Value;
							}
						}
						if (element == null)
						{
							break;
						}
						// Short wait helps to make "Stop" response more responsive 
						if (base.WaitStopped(1))
						{
							return;
						}
						OnNewJob(element);
					}

				} while (WaitStopOrWakeUp() != WaitResult.Stop);
			}
			catch (ThreadAbortException)
			{
			}
			catch (Exception e)
			{
				Logger.LogError(LogLevel.Normal, QueueServer.UnexpectedCriticalErrorEventLogMessage);
				Logger.Log(LogLevel.Quiet, "Unexpected {0}.ThreadStart exception: exiting the thread. {1}", GetType().Name, e.Message);
			}
		}

		private void OnNewJob(KeyValuePair<MailJob, string>? element)
		{
			NewJobHandler handler = newJobHandler;
			if (handler != null)
			{
				handler(element.Value.Key, element.Value.Value);
			}
		}
	}
}
