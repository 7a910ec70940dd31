/*
 * Builds a QueueSettings from the settings file's XML, reading each value from a child of the root
 * or of its SenderServerSettings element.
 */
using System;
using System.Xml.Linq;

namespace Rendario.Mail
{
	/// <summary>
	/// Reads the settings file (QueueSettings.xml shows its form). MaxJobAge is an XML duration,
	/// such as P1D.
	/// </summary>
	public static class QueueConfigurator
	{
		public static QueueSettings LoadSettings(string settingsFileName)
		{
			XElement root = XDocument.Load(settingsFileName).Root;
			// Without this element, sender is null and reading Transport throws.
			XElement sender = root.Element("SenderServerSettings");
			QueueSettings settings = new QueueSettings();
			settings.QueueFolder = (string)root.Element("QueueFolder");
			// The explicit conversion parses an XML duration; a missing element throws here, as
			// for the long and int values, while missing strings become null.
			settings.MaxJobAge = (TimeSpan)root.Element("MaxJobAge");
			settings.MaxAttachmentsSize = (long)root.Element("MaxAttachmentsSize");
			settings.SenderServerSettings = new SenderServerSettings();
			settings.SenderServerSettings.Transport = (string)sender.Element("Transport");
			settings.SenderServerSettings.Host = (string)sender.Element("Host");
			settings.SenderServerSettings.Port = (int)sender.Element("Port");
			return settings;
		}
	}
}
