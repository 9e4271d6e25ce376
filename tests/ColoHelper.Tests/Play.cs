using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

using ColoHelper;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ColoHelper.Tests
{
	// Plays lines through the start program's host. Each test uses a server of its own, whose
	// settings files are removed afterwards.
	public abstract class Play : IDisposable
	{
		protected const string NAME = "Unit Tester";
		protected static readonly string FOLDER = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Decal Plugins", "ColoHelper");
		protected static readonly string ERRORLOG = Path.Combine(FOLDER, "errorlog.txt");
		protected readonly string server = "UnitTest" + Guid.NewGuid().ToString("N");

		// An int among the lines waits that many milliseconds, so that the plugin's timer ticks.
		protected string play(params object[] lines) { return play(NAME, true, lines); }

		protected string play(string name, bool viewService, params object[] lines)
		{
			StringWriter output = new StringWriter();
			new DecalHost.DecalHost(name, server, viewService, output).Run(new Lines(lines));
			return output.ToString();
		}

		protected string settingsFile(string name) { return Path.Combine(FOLDER, string.Format("{0}-{1}.settings.xml", server, name)); }

		// Saves a run for NAME that has the given seconds left, for the next login to resume.
		protected void saveRun(double secondsLeft)
		{
			Directory.CreateDirectory(FOLDER);
			PluginSettings settings = new PluginSettings();
			settings.runStarted = PluginCore.NOW - 3600.0 + secondsLeft;
			settings.save(settingsFile(NAME), ERRORLOG);
		}

		protected double savedRun()
		{
			return PluginSettings.load(settingsFile(NAME), ERRORLOG).runStarted;
		}

		// What a call appends to the error log.
		protected static string logged(Action action)
		{
			long before = File.Exists(ERRORLOG) ? new FileInfo(ERRORLOG).Length : 0;
			action();
			return File.ReadAllText(ERRORLOG).Substring((int)before);
		}

		public void Dispose()
		{
			foreach (string f in Directory.GetFiles(FOLDER, server + "-*"))
				File.Delete(f);
		}

		class Lines : TextReader
		{
			readonly Queue<object> lines;

			public Lines(object[] lines) { this.lines = new Queue<object>(lines); }

			public override string ReadLine()
			{
				while (lines.Count > 0) {
					object line = lines.Dequeue();
					if (line is int) Thread.Sleep((int)line);
					else return (string)line;
				}
				return null;
			}
		}
	}
}
