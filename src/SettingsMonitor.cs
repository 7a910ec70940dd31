using System;
using System.IO;

namespace Rendario.Mail
{
	/// <summary>
	/// Watches a settings file; after it changed and was read again, Settings holds what was read
	/// and SettingsChanged is raised.
	/// </summary>
	public abstract class SettingsMonitor<T>
	{
		private FileSystemWatcher watcher;
		private string fileName;

		public event SettingsChangedHandler SettingsChanged;

		public T Settings { get; private set; }

		protected abstract T ReadSettings(string settingsFileName);

		public void Start(string settingsFileName)
		{
			fileName = Path.GetFullPath(settingsFileName);
			watcher = new FileSystemWatcher(Path.GetDirectoryName(fileName), Path.GetFileName(fileName));
			watcher.Changed += OnChanged;
			watcher.Created += OnChanged;
			watcher.Renamed += OnChanged;
			watcher.EnableRaisingEvents = true;
		}

		public void Stop()
		{
			watcher.Dispose();
		}

		private void OnChanged(object sender, FileSystemEventArgs e)
		{
			try
			{
				Settings = ReadSettings(fileName);
			}
			catch (Exception)
			{
				// A file still being written can't be read yet; the change that completes it
				// raises another event.
				return;
			}
			SettingsChangedHandler handler = SettingsChanged;
			if (handler != null)
			{
				handler();
			}
		}
	}
}
