/*
 * Finds mail job files in a folder and passes each one's full path to a callback on a worker
 * thread. The worker lists job*.xml files, reports them in sorted order, then waits until the
 * rescan timeout runs out or a rename event wakes it early. A file is reported again on every scan
 * for as long as it stays in the folder. The watcher starts raising events only once the worker
 * thread has begun.
 */
using System;
using System.IO;

namespace Rendario.Mail
{
	public delegate void NewJobFileHandler(string fileName);

	class JobFolderMonitor : WorkerThread
	{
		private FileSystemWatcher folderWatcher;
		private bool isStarted;
		private NewJobFileHandler newJobFileHandler;

		public JobFolderMonitor(int rescanTimeoutSeconds)
		{
			RescanTimeoutSeconds = rescanTimeoutSeconds;
			folderWatcher = new FileSystemWatcher();
			folderWatcher.Renamed += new RenamedEventHandler(OnRenamed);
			folderWatcher.Filter = "job*.xml";
		}

		public int RescanTimeoutSeconds { get; private set; }

		public void Start(string folderPath, NewJobFileHandler inNewJobFileHandler)
		{
			if (isStarted)
			{
				throw new QueueServerException(GetType().Name + " already started");
			}
			if (inNewJobFileHandler == null)
			{
				throw new ArgumentNullException("inNewJobFileHandler");
			}
			folderWatcher.Path = folderPath;
			newJobFileHandler = inNewJobFileHandler;
			Start(WorkerThreadStart);
			isStarted = true;
		}

		public void Stop()
		{
			if (isStarted)
			{
				folderWatcher.EnableRaisingEvents = false;
				base.Stop();
				isStarted = false;
			}
		}

		private void WorkerThreadStart()
		{
			folderWatcher.EnableRaisingEvents = true;
			// With the 300-second default used by QueueServer this is 300000 ms between scans when
			// no rename arrives.
			int timeoutMs = RescanTimeoutSeconds * 1000;
			do
			{
				ProcessExistingJobFiles();

			} while (WaitStopOrWakeUp(timeoutMs) != WaitResult.Stop);
		}

		/// <summary>
		/// Directory.GetFiles also matches a three-letter extension pattern against longer
		/// extensions, so only names ending exactly in .xml, ignoring case, are passed on.
		/// </summary>
		private bool CheckMailJobFileExtension(string fileName)
		{
			return String.Compare(Path.GetExtension(fileName), ".xml", true) == 0;
		}

		private void ProcessExistingJobFiles()
		{
			string[] files;
			try
			{
				files = Directory.GetFiles(folderWatcher.Path, "job*.xml");
			}
			catch
			{
				// A folder that can't be listed is skipped until the next wake-up or timeout.
				return;
			}
			if (IsStopped())
			{
				return;
			}
			Array.Sort(files);
			foreach (string fileName in files)
			{
				if (IsStopped())
				{
					break;
				}
				if (CheckMailJobFileExtension(fileName))
				{
					newJobFileHandler(fileName);
				}
			}
		}

		/// <summary>
		/// Only renames are watched, so a file created under a matching name is seen at the next
		/// timed scan.
		/// </summary>
		void OnRenamed(object sender, RenamedEventArgs e)
		{
			if (IsStopped())
			{
				return;
			}
			if (CheckMailJobFileExtension(e.Name))
			{
				WakeUp();
			}
		}
	}
}
