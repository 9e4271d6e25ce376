// Stand-in for the Decal host program and the game behind it: it loads ColoHelper as Decal does,
// logs one character in and turns each line of input into what the player types or the game sends.
// The plugin runs on the Windows Forms message loop of this thread, where its timer ticks.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

using ColoHelper;
using Decal.Adapter;
using Decal.Adapter.Wrappers;
using VirindiViewService;
using VirindiViewService.Controls;

namespace DecalHost
{
	public class DecalHost
	{
		static readonly Guid VIRINDI_VIEW_SERVICE = new Guid("DBAC9286-B38D-4570-961F-D4D9349AE3D4");
		// The character starts in a landblock outside the arenas.
		const int START_LANDBLOCK = 1;

		readonly TextWriter output;
		readonly CoreManager core;
		readonly PluginHost host;
		readonly WorldObject character;

		public DecalHost(string name, string server, bool viewService, TextWriter output)
		{
			this.output = output;
			WorldFilter world = new WorldFilter();
			character = world.Create(name, ObjectClass.Player, 0, START_LANDBLOCK);
			core = new CoreManager(new CharacterFilter(character.Id, name, server), world);
			host = new PluginHost(core, output);
			if (viewService) host.Underlying.Decal.EnableService(VIRINDI_VIEW_SERVICE);
		}

		// Arguments: [name [server]] [--no-view-service]
		public static void Main(string[] args)
		{
			string[] names = args.Where(a => !"--no-view-service".Equals(a)).ToArray();
			new DecalHost(names.Length > 0 ? names[0] : "Player", names.Length > 1 ? names[1] : "Local", !args.Contains("--no-view-service"), Console.Out).Run(Console.In);
		}

		// Loads the plugin, logs in, plays each line of input and, at its end, logs off and shuts
		// the plugin down as when the game closes.
		public void Run(TextReader input)
		{
			PluginCore plugin = new PluginCore();
			plugin.Load(core, host);
			core.CharacterFilter.CompleteLogin();
			printHud();

			SynchronizationContext loop = new WindowsFormsSynchronizationContext();
			Thread reader = new Thread(() => {
				string line;
				while (null != (line = input.ReadLine())) {
					string typed = line;
					loop.Send(_ => play(typed), null);
				}
				loop.Send(_ => {
					core.CharacterFilter.LogOff();
					plugin.Unload();
					Application.ExitThread();
				}, null);
			});
			reader.IsBackground = true;
			reader.Start();
			Application.Run();
		}

		void play(string line)
		{
			string[] words = line.Split(new char[] { ' ' }, 2);
			string rest = (words.Length > 1) ? words[1] : string.Empty;
			int landblock = character.Values(LongValueKey.Landblock);
			try {
				if (line.StartsWith("/")) {
					host.Actions.InvokeChatParser(line);
				}
				else if ("chat".Equals(words[0])) {
					string[] chat = rest.Split(new char[] { ' ' }, 2);
					core.ReceiveChat(chat[1], int.Parse(chat[0]));
				}
				else if ("monster".Equals(words[0])) {
					core.WorldFilter.Create(rest, ObjectClass.Monster, 0, landblock);
				}
				else if ("npc".Equals(words[0])) {
					core.WorldFilter.Create(rest, ObjectClass.Npc, 0, landblock);
				}
				else if ("item".Equals(words[0])) {
					core.WorldFilter.Create(rest, ObjectClass.Misc, character.Id, landblock);
				}
				else if ("change".Equals(words[0])) {
					WorldObject item = core.WorldFilter.GetByObjectClass(ObjectClass.Misc).Find(o => rest.Equals(o.Name) && character.Id == o.Container);
					if (null == item) output.WriteLine("No item {0} in the pack.", rest);
					else core.WorldFilter.Change(item);
				}
				else if ("portal".Equals(words[0])) {
					character.SetValue(LongValueKey.Landblock, int.Parse(rest));
					core.CharacterFilter.ExitPortal();
				}
				else if ("logoff".Equals(words[0])) {
					core.CharacterFilter.LogOff();
				}
				else if (line.Length > 0) {
					output.WriteLine("Lines: /<typed text>, chat <colour> <text>, monster|npc|item|change <name>, portal <landblock>, logoff");
				}
			}
			catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException) {
				output.WriteLine("Cannot read: {0}", line);
			}
			printHud();
		}

		void printHud()
		{
			if (0 == HudView.Open.Count) output.WriteLine("HUD: none open");
			foreach (HudView view in HudView.Open) {
				output.WriteLine("HUD, height {0}:", view.Height);
				foreach (HudStaticText text in view.Controls.ChildrenOf(view.Controls.HeadControl).OfType<HudStaticText>().OrderBy(c => c.Bounds.Top)) {
					output.WriteLine("  {0} [{1}]", text.Text, text.TextColor.Name);
				}
			}
		}
	}
}
