/*
 * Gives the SettingsMonitor base queue settings by loading the watched file through
 * QueueConfigurator.
 */
namespace Rendario.Mail
{
	// Monitor settings file for changes
	public class QueueSettingsMonitor : SettingsMonitor<QueueSettings>
	{
		protected override QueueSettings ReadSettings(string settingsFileName)
		{
			return QueueConfigurator.LoadSettings(settingsFileName);
		}
	}
}
