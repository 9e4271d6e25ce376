using System;
using System.IO;
using System.Xml.Serialization;


namespace ColoHelper
{
	public class PluginSettings
	{
		// Seconds since the Unix epoch at which the last run started; 0 means no run.
		public double runStarted = 0;
		public int alpha = 255;

		public static PluginSettings load(string settingsFile, string errorLogFile)
		{
			// A character without a file gets the defaults, so no run resumes.
			if (!File.Exists(settingsFile)) return new PluginSettings();
			try {
				using (FileStream stream = File.OpenRead(settingsFile)) {
					return (PluginSettings)new XmlSerializer(typeof(PluginSettings)).Deserialize(stream);
				}
			}
			catch (Exception ex) {
				ErrorLogging.LogError(errorLogFile, ex);
				return new PluginSettings();
			}
		}

		public void save(string settingsFile, string errorLogFile)
		{
			try {
				using (FileStream stream = File.Create(settingsFile)) {
					new XmlSerializer(typeof(PluginSettings)).Serialize(stream, this);
				}
			}
			catch (Exception ex) { ErrorLogging.LogError(errorLogFile, ex); }
		}
	}
}
