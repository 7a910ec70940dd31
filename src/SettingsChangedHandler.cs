/*
 * Declares a parameterless, void callback signature for settings-change notices.
 */
namespace Rendario.Mail
{
	public delegate void SettingsChangedHandler();
}
