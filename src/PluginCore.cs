/*
 * Tracks a timed arena run in the game client and shows its state in an optional HUD. A run can
 * start from a ticket stub reaching the character, an arbitrator chat line, a "/colo" command, or
 * a saved start time reloaded at login. A one-second timer then counts down a 3600-second window.
 * While a run is active, each created monster is matched against a fixed spawn table grouped by
 * arena; this sets the current spawn, the next one in table order, and the current and preceding
 * arena. Each tick redraws the HUD from that shared state and posts time alerts. Handlers are
 * hooked in Startup and unhooked in Shutdown, and settings are keyed by server and character name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

using System.Drawing;
using VirindiViewService;
using VirindiViewService.Controls;

using Decal.Adapter;
using Decal.Adapter.Wrappers;

using Decal.Interop.Core;


namespace ColoHelper
{
	[FriendlyName("ColoHelper")]
	public class PluginCore : PluginBase
	{
		static string DIR_SEP = "\\";
		static string PLUGIN = "ColoHelper";
		static string FILENAME_ERRORLOG = "errorlog.txt";
		static string FILENAME_SETTINGS = "settings.xml";

		/// <summary>
		/// Below this many remaining seconds the HUD timer turns red and alerts also fire on half
		/// minutes.
		/// </summary>
		const int WARN_BELOW_SECONDS = 5 * 60;
		
		const int LINEHEIGHT = 14;
		const int TEXTSIZE = 8;
		const int HUDWIDTH = 250;
		
		/// <summary>
		/// Default chat color for the one-argument WriteToChat.
		/// </summary>
		int MessageColor = 8;
		/// <summary>
		/// Set at login; together these build the settings file name, and name also gates Debug
		/// output.
		/// </summary>
		string server = string.Empty;
		string name = string.Empty;
		
		/// <summary>
		/// Names already written to the debug log, so each monster name is logged once; the list is
		/// never cleared.
		/// </summary>
		List<string> loggedSpawns;

		/// <summary>
		/// Seconds since the Unix epoch, as returned by NOW; it stays 0 until a run starts, and the
		/// HUD hides the timer while it is 0.
		/// </summary>
		double runStarted;
		bool active;
		/// <summary>
		/// startRun resets this to false, so every caller that wants leader status sets it after
		/// calling startRun.
		/// </summary>
		bool leader;
		
		/// <summary>
		/// The arena just before currentArena in table order; its reward and title are shown beside
		/// the current arena's name.
		/// </summary>
		Arena lastArena;
		Arena currentArena;
		Spawn currentSpawn;
		Spawn nextSpawn;
		
		List<Arena> arenas;
		List<Spawn> spawns;
		
		Timer timer;
		
		bool canShowHud;
		public PluginSettings pluginSettings;
		HudView hud;
		HudFixedLayout head;

		void initWorldFilter()
		{
			// Only these two events are subscribed; the other WorldFilter_ handlers below are
			// empty and never attached.
			Core.WorldFilter.CreateObject += new EventHandler<CreateObjectEventArgs>(WorldFilter_CreateObject);
            Core.WorldFilter.ChangeObject += new EventHandler<ChangeObjectEventArgs>(WorldFilter_ChangeObject);		
		}
		
		void WorldFilter_AcceptTrade(object sender, AcceptTradeEventArgs e) {}
		void WorldFilter_AddTradeItem(object sender, AddTradeItemEventArgs e) {}
		void WorldFilter_ApproachVendor(object sender, ApproachVendorEventArgs e) {}
        void WorldFilter_ChangeObject(object sender, ChangeObjectEventArgs e)
        {
			// A ticket stub whose container becomes this character starts the run and marks this
			// character leader.
			if ("Colosseum Ticket Stub".Equals(e.Changed.Name)
				&& e.Changed.Container == Core.CharacterFilter.Id) {
				startRun();
				leader = true;
			}
        }
        void WorldFilter_CreateObject(object sender, CreateObjectEventArgs e)
        {
			// Creation events are ignored unless a run is active.
			if (active) {
				if (ObjectClass.Npc == e.New.ObjectClass) {
					Debug(string.Format("NPC found: {0} {1} {2}", e.New.Name, e.New.Id, e.New.Values(LongValueKey.Landblock)));
				}
				// Monsters spawn in with ObjectClass Monster
				else if (ObjectClass.Monster == e.New.ObjectClass) {
					// Every monster is matched against the spawn table; the once-per-name check
					// below only limits logging.
					triggerSpawn(e.New.Name);
					
					if (null == loggedSpawns)
						loggedSpawns = new List<string>();
						
					if (!loggedSpawns.Contains(e.New.Name)) {
						loggedSpawns.Add(e.New.Name);
						Debug(string.Format("MONSTER found: {0} {1} {2}", e.New.Name, e.New.Id, e.New.Values(LongValueKey.Landblock)));
					}
				}
				else if ("Colosseum Ticket Stub".Equals(e.New.Name)) {
					// This branch is inside the active check, so startRun returns at once here and
					// the effect is only to mark this character leader.
					startRun();
					leader = true;
				}
			}
        }
        void WorldFilter_DeclineTrade(object sender, DeclineTradeEventArgs e) {}
        void WorldFilter_EndTrade(object sender, EndTradeEventArgs e) {}
        void WorldFilter_EnterTrade(object sender, EnterTradeEventArgs e) {}
        void WorldFilter_FailToAddTradeItem(object sender, FailToAddTradeItemEventArgs e) {}
        void WorldFilter_FailToCompleteTrade(object sender, System.EventArgs e) {}
        void WorldFilter_MoveObject(object sender, MoveObjectEventArgs e) {}
        void WorldFilter_ReleaseDone(object sender, System.EventArgs e) {}
        void WorldFilter_ReleaseObject(object sender, ReleaseObjectEventArgs e) {}
        void WorldFilter_ResetTrade(object sender, ResetTradeEventArgs e) {}
		void destroyWorldFilter()
		{
            Core.WorldFilter.CreateObject -= new EventHandler<CreateObjectEventArgs>(WorldFilter_CreateObject);
            Core.WorldFilter.ChangeObject -= new EventHandler<ChangeObjectEventArgs>(WorldFilter_ChangeObject);
		}

        void startRun() { startRun(NOW); }
		void startRun(double start)
		{
			// A second start while active changes nothing, so the original start time is kept.
			if (active) return;

			active = true;
			leader = false;
			runStarted = start;

			// stopRun disposes the timer and nulls it, so each run gets a new timer and the Tick
			// handler is attached to it once.
			if (null == timer) timer = new Timer();
			timer.Interval = 1000;
			timer.Tick += new EventHandler(timer_Tick);
			timer.Start();
			
			// Draws the HUD at once instead of waiting for the first tick.
			refreshHud();
		}

		void stopRun()
		{
			// Arena, spawn and runStarted are left as they are; only the timer and the flags are
			// reset.
			if (null != timer) {
				timer.Stop();
				timer.Dispose();
				timer = null;
			}
			
			active = false;
			leader = false;
		}

		/// <summary>
		/// Walks the table in order; the first match becomes currentSpawn and the entry after it
		/// becomes nextSpawn. Example: "Viamontian Tribune" matches the Arena 7 trigger, which sets
		/// Arena 7 and makes the first Arena 8 spawn next. When the match is the last entry,
		/// nextSpawn keeps its previous value.
		/// </summary>
		void triggerSpawn(string n)
		{
			if (!active) return;
			if (null == spawns)
				initSpawns();
			
			bool found = false;
			foreach (Spawn s in spawns) {
				if (found) {
					nextSpawn = s;
					break;
				}
				
				// Within the current arena any monster name matches; otherwise the spawn's
				// trigger name must match.
				if ((s.arena.Equals(currentArena) && s.monster.Contains(n)) || s.trigger.Equals(n)) {
					found = true;
					currentSpawn = s;
					
					if (!s.arena.Equals(currentArena))
						setCurrentArena(s.arena);
				}
			}
		}

		/// <summary>
		/// Finds the predecessor of c by scanning the table. For Arena 1, lastArena becomes null.
		/// If c is not in the list, lastArena is left unchanged.
		/// </summary>
		void setCurrentArena(Arena c)
		{
			if (!active) return;
			if (null == arenas)
				initArenas();
			
			currentArena = c;
			Arena last = null;
				
			foreach (Arena a in arenas) {
				if (a.Equals(c)) {
					lastArena = last;
					break;
				}
				
				last = a;
			}
		}

		void setCurrentArenaByLandblock(long landblock)
		{
			// Returns early only when no run is active and more than 3720 seconds have passed
			// since runStarted. Arenas 1 to 5 have no landblocks, so they are reached only through
			// spawn matching.
			if (!active && NOW - runStarted >= 3720.0) return;
			if (null == arenas)
				initArenas();
			
			foreach (Arena a in arenas) {
				if (a.landblocks.Contains(landblock)) {
					setCurrentArena(a);
					break;
				}
			}
		}

        private void timer_Tick(object sender, System.EventArgs e)
        {
        	if (!active) return;
        	
			if (null != hud) {
				refreshHud();
			}

			TimeSpan ts = getRemainingTime();
			// Once the timer is more than 100 seconds past zero, that is 3700 seconds after the
			// start, the run stops itself.
			if (ts.TotalSeconds < -100.0) {
				stopRun();
				return;
			}
			if (ts.TotalSeconds >= 0 && ts.TotalSeconds < 600.0) {
				// Alert if:
				// (1) Less than 10 minutes are left and the stop-watch is on a whole minute.
				// (2) Less than 5 minutes are left and the stop-watch is on a half minute.
				if (0 == ts.Seconds || (ts.TotalSeconds < WARN_BELOW_SECONDS && 30 == ts.Seconds)) {
					string alertMessage = string.Format("TIME REMAINING: {0}", formatRemainingTime(ts));
					if (leader) {
						// The leader sends the alert through the chat parser with a "/f " prefix;
						// other characters see it only in their own chat, in color 6.
						Host.Actions.InvokeChatParser(string.Concat("/f ", alertMessage));
					}
					else {
						WriteToChat(alertMessage, 6);
					}
				}
			}
        }

		// React to chat commands and arena messages.
		void initChatEvents()
		{
            Core.ChatBoxMessage += new EventHandler<ChatTextInterceptEventArgs>(Core_ChatBoxMessage);
            Core.CommandLineText += new EventHandler<ChatParserInterceptEventArgs>(Core_CommandLineText);
		}
        void Core_CommandLineText(object sender, ChatParserInterceptEventArgs e)
        {
 			// Any text starting with "/colo" is eaten. Subcommands are matched by suffix in this
 			// order, and the first match wins.
 			if (e.Text.StartsWith("/colo")) {
 				e.Eat = true;
				if (e.Text.EndsWith(" start")) {
					startRun();
				}
				else if (e.Text.EndsWith(" leader")) {
					startRun();
					leader = true;
				}
				else if (e.Text.EndsWith(" stop")) {
					stopRun();
				}
				else if (e.Text.EndsWith(" clear")) {
					// removeHud also stops the run; clearing these fields makes the next run start
					// with an empty display.
					removeHud();
					
					lastArena = null;
					currentArena = null;
					currentSpawn = null;
					nextSpawn = null;
				}
				else if (e.Text.EndsWith(" simulate")) {
					bool simulateRun = !active;
					// Backdates the start by 3180 seconds, leaving 420 seconds (07:00). The sample
					// spawns run only if no run was active, because startRun ignores a second
					// start.
					startRun(NOW - 3180.0);
					
					if (simulateRun) {
						triggerSpawn("Viamontian Tribune");
						
						triggerSpawn("Titanium Armoredillo");
					}
				}
				else if (e.Text.Contains(" trigger ")) {
					// The remaining text must equal a trigger name, or a monster name of the
					// current arena.
					triggerSpawn(e.Text.Replace("/colo trigger ", string.Empty).Trim());
				}
				else if (e.Text.EndsWith(" refresh") && active) {
					// Re-matches every known monster on the character's landblock, for example to
					// rebuild the display after a clear.
					long charLandblock = getCharLandblock();
					foreach (WorldObject wo in Core.WorldFilter.GetByObjectClass(ObjectClass.Monster)) {
						if (charLandblock == wo.Values(LongValueKey.Landblock))
							triggerSpawn(wo.Name);
					}
				}
			}
		}
        void Core_ChatBoxMessage(object sender, ChatTextInterceptEventArgs e)
        {
            // Only chat lines in color 19 are inspected.
            if (19 != e.Color) return;
			
			if (e.Text.Contains("Master Arbitrator")) {
				// Matches the full tell markup exactly; any other arbitrator line is only logged.
				if (e.Text.Contains("<Tell:IIDString:0:Master Arbitrator>Master Arbitrator<\\Tell> says, \"Good Luck!\"")) {
					startRun();
				}

				Debug(string.Format("Arbitrator speaks: {0}, {1}, {2}", e.Color, e.Target, e.Text));
			}
        }
        void destroyChatEvents()
        {
            Core.ChatBoxMessage -= new EventHandler<ChatTextInterceptEventArgs>(Core_ChatBoxMessage);
            Core.CommandLineText -= new EventHandler<ChatParserInterceptEventArgs>(Core_CommandLineText);
        }
		void WriteToChat(string message)
		{
			WriteToChat(message, MessageColor);
		}
		void WriteToChat(string message, int color)
		{
			try {
				// Prefixes the plugin name; a failure is logged instead of thrown.
				Host.Actions.AddChatText(string.Format("[{0}] {1}", PLUGIN, message), color, 1);
			}
			catch (Exception ex) { ErrorLogging.LogError(errorLogFile, ex); }
		}

		public string settingsFolder
		{
			// The user's Personal (Documents) folder, then "Decal Plugins", then the plugin name.
			get { return Environment.GetFolderPath(Environment.SpecialFolder.Personal) + DIR_SEP + "Decal Plugins" + DIR_SEP + PLUGIN; }
		}
		
		public string settingsFile
		{
			// Gives "<folder>\<server>-<name>.settings.xml"; before login both parts are empty.
			get { return string.Format("{0}{1}{2}-{3}.{4}", settingsFolder, DIR_SEP, server, name, FILENAME_SETTINGS); }
		}
		
		public string errorLogFile
		{
			get { return settingsFolder + DIR_SEP + FILENAME_ERRORLOG; }
		}
				
		/// <summary>
		/// Settings are not loaded here; that waits for LoginComplete, once the server and name are
		/// known.
		/// </summary>
		protected override void Startup()
		{
			try {
				initCharStats();
                initWorldFilter();
                initChatEvents();
				initPath();
				canShowHud = VirindiViewsPresent(Host);
			}
			catch (Exception ex) { ErrorLogging.LogError(errorLogFile, ex); }
		}

		protected override void Shutdown()
		{
			try {
				// Saving comes first, while runStarted still describes the run; removeHud then
				// stops it, though stopRun leaves runStarted unchanged.
				saveSettings();
				removeHud();
				destroyChatEvents();
				destroyCharStats();
                destroyWorldFilter();
			}
			catch (Exception ex) { ErrorLogging.LogError(errorLogFile, ex); }
		}

		protected void initPath()
		{
			if (!Directory.Exists(settingsFolder)) {
				try {
					Directory.CreateDirectory(settingsFolder);
				}
				catch (Exception ex) { ErrorLogging.LogError(@"c:\ColoHelper-errorlog.txt", ex); }
			}
		}
		
		/// <summary>
		/// Reads the Decal service configuration for this GUID and returns its Enabled flag. Any
		/// exception yields false, and the COM object is released in every case.
		/// </summary>
		private static bool VirindiViewsPresent(PluginHost pHost)
		{
			Guid guid = new Guid("DBAC9286-B38D-4570-961F-D4D9349AE3D4");

			DecalEnum config = null;
			try
			{
				config = pHost.Underlying.Decal.get_Configuration("Services", ref guid);
				return config.Enabled;
			}
			catch
			{
			}
			finally
			{
				if (null != config) System.Runtime.InteropServices.Marshal.ReleaseComObject(config);
			}

			return false;
		}

		// TIME
		
		public static double NOW
		{
			// Seconds since the Unix epoch in UTC, as a double; all run times use this scale.
			get { return (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds; }
		}

		/// <summary>
		/// Assumes the character's own object is present in the world filter.
		/// </summary>
		long getCharLandblock()
		{
			// Fetch the current character GUID, look it up in the world filter,
			// and return it's landblock.
			return Core.WorldFilter[Core.CharacterFilter.Id].Values(LongValueKey.Landblock);
		}
		
		void Debug(string s)
		{
			// Debug output is written only when the character has this one name.
			if ("Sample Tester".Equals(name)) {
				ErrorLogging.Debug(errorLogFile, s);
			}
		}
		
		/// <summary>
		/// Landblocks map a portal destination to an arena. Reward and title are shown for the
		/// arena that precedes the current one.
		/// </summary>
		class Arena
		{
			public string name;
			public string reward;
			public string title;
			public List<long> landblocks;
			
			public Arena(string n, string r, string t, long[] l)
			{
				name = n;
				reward = r;
				title = t;
				landblocks = new List<long>(l);
			}
		}

		void initArenas()
		{
			// List order sets each arena's predecessor in setCurrentArena; names must follow the
			// "Arena N" form that getArena looks up.
			arenas = new List<Arena>();
			arenas.Add(new Arena("Arena 1", "10K", "Scrapper", new long[] { }));
			arenas.Add(new Arena("Arena 2", "50K", "Arena Rat", new long[] { }));
			arenas.Add(new Arena("Arena 3", "100K", "Arena Custodian", new long[] { }));
			arenas.Add(new Arena("Arena 4", "150K", "Drudge Dread", new long[] { }));
			arenas.Add(new Arena("Arena 5", "200K", "Contender", new long[] { }));
			arenas.Add(new Arena("Arena 6", "500K", "Gladiator", new long[] { 11600221L, 11534684L }));
			arenas.Add(new Arena("Arena 7", "18M", "Warrior of the Seventh Circle", new long[] { 11600217L, 11534681L }));
			arenas.Add(new Arena("Arena 8", "28M", "Survivalist", new long[] { 11600214L, 11534678L }));
			arenas.Add(new Arena("Arena 9", "37M", "Hostile Combatant", new long[] { 11600211L, 11534675L }));
			arenas.Add(new Arena("Arena 10", "47M", "Myrmidon", new long[] { 11600208L, 11534672L }));
			arenas.Add(new Arena("Arena 11", "93M", "Pit Fighter", new long[] { 11600205L, 11534669L }));
			arenas.Add(new Arena("Arena 12", "140M", "Ring Master", new long[] { 11600202L, 11534666L }));
			arenas.Add(new Arena("Arena 13", "187M", "Lord of the Arena", new long[] { 11600199L, 11534663L }));
			arenas.Add(new Arena("Arena 14", "234M", "Fearless", new long[] { 11600196L, 11534660L }));
			arenas.Add(new Arena("Arena 15", "281M", "Master Gladiator", new long[] { 11600193L, 11534657L }));
			arenas.Add(new Arena("Arena 16", "305M", "Colossus", new long[] { 11600190L, 11534654L }));
			arenas.Add(new Arena("Arena 17", "328M", "Titan", new long[] { 11600187L, 11534651L }));
			arenas.Add(new Arena("Arena 18", "328M", "Colosseum Champion", new long[] { 11600184L, 11534648L }));
		}
		
		/// <summary>
		/// Linear search by the name "Arena i"; returns null if no arena has that number.
		/// </summary>
		Arena getArena(int i)
		{
			if (null == arenas)
				initArenas();
			
			Arena arena = null;
			foreach (Arena a in arenas) {
				if (string.Format("Arena {0}", i).Equals(a.name)) {
					arena = a;
					break;
				}
			}
			
			return arena;
		}
		
		/// <summary>
		/// trigger is the name that selects this spawn from outside its arena; monster lists the
		/// names shown and matched within the arena.
		/// </summary>
		class Spawn
		{
			public Arena arena;
			public string trigger;
			public List<string> monster;
			
			public Spawn()
			{
				arena = null;
				trigger = string.Empty;
				monster = new List<string>();
			}
			public Spawn(Arena a, string[] monsters) : this()
			{
				arena = a;
				foreach (string m in monsters) {
					// The first monster becomes the trigger unless the three-argument constructor
					// overrides it afterwards. With { "Wisps" } and "Corrosion Wisp", only
					// "Corrosion Wisp" selects the spawn from elsewhere.
					if (string.Empty.Equals(trigger))
						trigger = m;
					monster.Add(m);
				}
			}
			public Spawn(Arena a, string[] monsters, string t) : this(a, monsters)
			{
				trigger = t;
			}
		}

		void initSpawns()
		{
			// Table order decides nextSpawn, so the last spawn of one arena points to the first
			// spawn of the next arena.
			spawns = new List<Spawn>();

			// Arena 1
			spawns.Add(new Spawn(getArena(1), new string[] { "Iron Golem", "Copper Golem", "Granite Golem", "Unstable Magma Golem" }));
			spawns.Add(new Spawn(getArena(1), new string[] { "Risen Knight", "Skeleton Lord", "Skeleton Wraith", "Lich Lord" }));

			// Arena 2
			spawns.Add(new Spawn(getArena(2), new string[] { "Dolls", "Rifts", "Elementals" }, "Innocent Doll"));
			spawns.Add(new Spawn(getArena(2), new string[] { "Banderling Berserker", "Banderling Rogue", "Banderling Striker" }));

			// Arena 3
			spawns.Add(new Spawn(getArena(3), new string[] { "Tumerok Gladiator", "Tumerok Priest" }));
			spawns.Add(new Spawn(getArena(3), new string[] { "Crazed Zharalim", "Demented Zharalim", "Maddened Zharalim" }));

			// Arena 4
			spawns.Add(new Spawn(getArena(4), new string[] { "Black Phyntos Hive", "Black Phyntos Swarm", "Black Phyntos Wasp", "White Phyntos Wasp" }));
			spawns.Add(new Spawn(getArena(4), new string[] { "Altered Drudge", "Augmented Drudge", "Kerthump, the Ear Taker", "Baktak, the Human Slayer" }));

			// Arena 5
			spawns.Add(new Spawn(getArena(5), new string[] { "Wisps" }, "Corrosion Wisp"));
			spawns.Add(new Spawn(getArena(5), new string[] { "Gromnies" }, "Amethyst Gromnie"));

			// Arena 6
			spawns.Add(new Spawn(getArena(6), new string[] { "Mosswart Swamp Lord", "Mosswart Scavenger", "Mosswart Scrounger" }));
			spawns.Add(new Spawn(getArena(6), new string[] { "Bokrok Lugian", "War Mattekar", "Gotrok Juggernaut" }));

			// Arena 7
			spawns.Add(new Spawn(getArena(7), new string[] { "Repugnant Eater", "Insatiable Eater" }));
			spawns.Add(new Spawn(getArena(7), new string[] { "Viamontian Tribune", "Adept of Acid", "Adept of Fire", "Adept of Frost", "Adept of Lightning" }));
			
			// Arena 8
			spawns.Add(new Spawn(getArena(8), new string[] { "Titanium Armoredillo", "Kirit Zefir", "Infernal Zefir" }));
			spawns.Add(new Spawn(getArena(8), new string[] { "Crystal Lord", "Sentient Crystal Shard", "Crystal Shard Sentinel", "Crystal Minion" }, "Sentient Crystal Shard"));

			// Arena 9
			spawns.Add(new Spawn(getArena(9), new string[] { "Olthoi Larvae", "Olthoi Ripper", "Olthoi Slayer", "Olthoi Slasher" }, "Olthoi Slasher"));
			spawns.Add(new Spawn(getArena(9), new string[] { "Degenerate Shadow", "Depraved Shadow" }));

			// Arena 10
			spawns.Add(new Spawn(getArena(10), new string[] { "Listris Sleech", "Parfal Sleech" }));
			spawns.Add(new Spawn(getArena(10), new string[] { "Disgraced Nanjou Shou-jen" }));
			
			// Arena 11
			spawns.Add(new Spawn(getArena(11), new string[] { "Virindi Paradox", "Stomper" }, "Stomper"));
			spawns.Add(new Spawn(getArena(11), new string[] { "Tortured Spirit" }));

			// Arena 12
			spawns.Add(new Spawn(getArena(12), new string[] { "Ruschk Draktehn" }));
			spawns.Add(new Spawn(getArena(12), new string[] { "Mukkir Kartak", "Mukkir Laktar", "Umbral Mukkir" })); 

			// Arena 13
			spawns.Add(new Spawn(getArena(13), new string[] { "Ravager", "Virindi Quidiox" }));
			spawns.Add(new Spawn(getArena(13), new string[] { "Tukora Lieutenant", "Tukora Sentinel", "Tukora Commander" }));
			spawns.Add(new Spawn(getArena(13), new string[] { "Inflamed Ursuin" }));

			// Arena 14
			spawns.Add(new Spawn(getArena(14), new string[] { "Virindi Paradox", "Virindi Quidiox" }));
			spawns.Add(new Spawn(getArena(14), new string[] { "Olthoi Progenitor", "Olthoi Ripper", "Olthoi Slayer", "Olthoi Slasher" }));

			// Arena 15
			spawns.Add(new Spawn(getArena(15), new string[] { "Mosswart Agitator", "Mosswart Elder", "Mosswart Gladiator" }));
			spawns.Add(new Spawn(getArena(15), new string[] { "Enraged Ancient Soul" }));

			// Arena 16
			spawns.Add(new Spawn(getArena(16), new string[] { "Viamontian Hand" }));
			spawns.Add(new Spawn(getArena(16), new string[] { "Swarm Demon" }));

			// Arena 17
			spawns.Add(new Spawn(getArena(17), new string[] { "Annihilator", "Virindi Paradox" }));
			spawns.Add(new Spawn(getArena(17), new string[] { "Uber Penguin" }));

			// Arena 18
			spawns.Add(new Spawn(getArena(18), new string[] { "Tremendous Monouga" }));
			spawns.Add(new Spawn(getArena(18), new string[] { "Elite Guardian" }));
		}

		// LOAD/SAVE SETTINGS
		void loadSettings()
		{
			pluginSettings = PluginSettings.load(settingsFile, errorLogFile);
			initSettings();
		}

		void saveSettings()
		{
			// A start less than 3600 seconds old is saved; otherwise 0 is written, which
			// initSettings never resumes.
			pluginSettings.runStarted = (NOW - runStarted < 3600.0) ? runStarted : 0;
			pluginSettings.save(settingsFile, errorLogFile);
		}

		void initSettings()
		{
			// Example: a run saved 1800 seconds ago resumes with 1800 seconds left and a new
			// timer. A stored 0 gives a huge difference, so nothing restarts.
			if (NOW - pluginSettings.runStarted < 3600.0) {
				startRun(pluginSettings.runStarted);
			}
		}

		// CHARACTER STATS
		void initCharStats()
		{
            Core.CharacterFilter.Logoff += new EventHandler<LogoffEventArgs>(CharacterFilter_Logoff);
            Core.CharacterFilter.LoginComplete += new EventHandler(CharacterFilter_LoginComplete);
			Core.CharacterFilter.ChangePortalMode += new EventHandler<ChangePortalModeEventArgs>(CharacterFilter_ChangePortalMode);
		}

		void destroyCharStats()
		{
            Core.CharacterFilter.Logoff -= new EventHandler<LogoffEventArgs>(CharacterFilter_Logoff);
            Core.CharacterFilter.LoginComplete -= new EventHandler(CharacterFilter_LoginComplete);
			Core.CharacterFilter.ChangePortalMode -= new EventHandler<ChangePortalModeEventArgs>(CharacterFilter_ChangePortalMode);
		}

        void CharacterFilter_ActionComplete(object sender, System.EventArgs e) {}
        void CharacterFilter_SpellCast(object sender, SpellCastEventArgs e) {}
        void CharacterFilter_ChangeEnchantments(object sender, ChangeEnchantmentsEventArgs e) {}
        void CharacterFilter_ChangeFellowship(object sender, ChangeFellowshipEventArgs e) {}
        void CharacterFilter_ChangePlayer(object sender, ChangePlayerEventArgs e) {}
        void CharacterFilter_ChangeSettings(object sender, SettingsEventArgs e) {}
        void CharacterFilter_ChangeShortcut(object sender, ChangeShortcutEventArgs e) {}
        void CharacterFilter_ChangeSpellbar(object sender, ChangeSpellbarEventArgs e) {}
        void CharacterFilter_ChangeVital(object sender, ChangeVitalEventArgs e) {}
        void CharacterFilter_ChangeExperience(object sender, ChangeExperienceEventArgs e) {}
        void CharacterFilter_Death(object sender, DeathEventArgs e) {}
        void CharacterFilter_Login(object sender, LoginEventArgs e) {}
        void CharacterFilter_SpellbookChange(object sender, SpellbookEventArgs e) {}
        void CharacterFilter_StatusMessage(object sender, StatusMessageEventArgs e) {}
        void CharacterFilter_ChangePortalMode(object sender, ChangePortalModeEventArgs e)
        {
			// A portal trip while active looks up the new landblock to switch arenas.
			if (active) {
				Debug(string.Format("{0} portaled to {1}", name, getCharLandblock()));
				setCurrentArenaByLandblock(getCharLandblock());
			}
		}
		
        void CharacterFilter_LoginComplete(object sender, System.EventArgs e)
        {
			// These must be set before loadSettings, because settingsFile is built from them.
			server = Core.CharacterFilter.Server;
			name = Core.CharacterFilter.Name;
			
			// Resume a run that was still going when the settings were saved.
			loadSettings();
        }

        void CharacterFilter_Logoff(object sender, LogoffEventArgs e)
        {
			// Logoff drops the HUD and stops the run, but does not save settings.
			removeHud();
        }

		void createHud()
		{
			// Without the view service, or before settings are loaded at login, no HUD is built.
			if (!canShowHud || null == pluginSettings) return;
			if (null == hud) {
				hud = new HudView(PLUGIN, HUDWIDTH, 20, new ACImage(Color.Black), false);
				hud.Alpha = pluginSettings.alpha;
                hud.Icon = 0x65DC;
				hud.Visible = true;
				hud.UserGhostable = false;
				hud.Ghosted = true;
				hud.UserMinimizable = true;
				hud.UserAlphaChangeable = false;
				hud.ShowIcon = true;
				hud.ShowInBar = true;
				hud.ClickThrough = true;
				hud.Location = new Point(0, 180);

				hud.LoadUserSettings();

				head = new HudFixedLayout();
				hud.Controls.HeadControl = head;
			}
		}

		void refreshHud()
		{
			if (!canShowHud || null == pluginSettings) return;
			if (null == hud) {
				createHud();
			}
			
			// Must remove controls or they will forever remain on HUD.
			HudControl[] kids = hud.Controls.ChildrenOf(head);
			foreach (HudControl c in kids)
			{
				head.RemovedChild(c);
				c.Dispose();
			}
			
			// top is the running y offset and ends as the HUD height.
			int top = 0;
			int lineHeight;
			int textSize;
			
			// "Time Remaining"
			if (runStarted > 0) {
				TimeSpan ts = getRemainingTime();

				lineHeight = 18;
				textSize = 11;
				HudStaticText timeRemainingLabelText = new HudStaticText();
				timeRemainingLabelText.FontHeight = textSize;
				timeRemainingLabelText.FontName = "Courier New";
				timeRemainingLabelText.TextAlignment = WriteTextFormats.Center;
				timeRemainingLabelText.Text = formatRemainingTime(ts);
				// The text turns red at or below 300 remaining seconds.
				timeRemainingLabelText.TextColor = (ts.TotalSeconds > WARN_BELOW_SECONDS) ? Color.WhiteSmoke : Color.Tomato;
				head.AddControl(timeRemainingLabelText, new Rectangle(0, top, HUDWIDTH, lineHeight));
				top += lineHeight + 2;
			}

			lineHeight = LINEHEIGHT;
			textSize = TEXTSIZE;
			
			if (null != currentArena) {
				HudStaticText currentArenaText = new HudStaticText();
				currentArenaText.FontHeight = textSize;
				currentArenaText.FontName = "Courier New";
				currentArenaText.Text = getArenaInfo();
				currentArenaText.TextColor = Color.Wheat;
				head.AddControl(currentArenaText, new Rectangle(0, top, HUDWIDTH, lineHeight));
				// Advances 2*14-8+2 = 22 pixels.
				top += (2 * lineHeight) - textSize + 2;
			}
			
			if (null != currentSpawn) {
				HudStaticText currentArenaSpawnText = new HudStaticText();
				currentArenaSpawnText.FontHeight = textSize;
				currentArenaSpawnText.FontName = "Courier New";
				currentArenaSpawnText.Text = formatSpawn(currentSpawn.arena.name, currentSpawn);
				currentArenaSpawnText.TextColor = Color.WhiteSmoke;
				currentArenaSpawnText.TextAlignment = WriteTextFormats.VerticalCenter;
				head.AddControl(currentArenaSpawnText, new Rectangle(0, top, HUDWIDTH, 2 * lineHeight));
				// Advances 3*14-8+2 = 36 pixels, leaving room for a wrapped second line.
				top += (3 * lineHeight) - textSize + 2;
			}

			if (null != nextSpawn) {
				HudStaticText nextArenaSpawnText = new HudStaticText();
				nextArenaSpawnText.FontHeight = textSize;
				nextArenaSpawnText.FontName = "Courier New";
				nextArenaSpawnText.Text = formatSpawn(nextSpawn.arena.name, nextSpawn);
				nextArenaSpawnText.TextColor = Color.WhiteSmoke;
				nextArenaSpawnText.TextAlignment = WriteTextFormats.Top;
				head.AddControl(nextArenaSpawnText, new Rectangle(0, top, HUDWIDTH, 2 * lineHeight));
				top += (3 * lineHeight) - textSize + 2;
			}
			// With all four parts shown, the height is 20+22+36+36 = 114.
			hud.Height = top;
		}
		
		void removeHud()
		{
			// Removing the HUD also ends the run, so both "/colo clear" and logoff stop the
			// timer, with or without a HUD.
			stopRun();
			if (null != hud) {
				hud.Dispose();
				hud = null;
			}
		}
		
		TimeSpan getRemainingTime()
		{
			double elapsedTime = NOW - runStarted;
			// The result goes negative once an hour has passed since the start.
			return TimeSpan.FromSeconds(3600.0 - elapsedTime);
		}
		
		/// <summary>
		/// Uses only the Minutes and Seconds parts, so exactly 3600 seconds shows "00:00" and
		/// negative spans show negative parts.
		/// </summary>
		string formatRemainingTime(TimeSpan ts) { return string.Format("{0:00}:{1:00}", ts.Minutes, ts.Seconds); }
		string formatSpawn(string prefix, Spawn s)
		{
			// Breaks once at the last space within the first 49 characters. That space stays in
			// the second part, so the continuation line starts with four spaces. Anything longer
			// still stays on the second line.
			string spawnText = prefix + ": " + string.Join(", ", s.monster.ToArray());
			int wrapAt = 49;
			if (spawnText.Length > wrapAt) {
				int sp = spawnText.Substring(0, wrapAt).LastIndexOf(" ");
				spawnText = spawnText.Substring(0, sp) + "\n   " + spawnText.Substring(sp);
			}
			
			return spawnText;
			
		}
		string getArenaInfo()
		{
			// The caller must ensure currentArena is not null; the previous arena's reward and
			// title follow its name in parentheses.
			return (null == lastArena) ? currentArena.name : string.Format("{0} ({1}, {2})", currentArena.name, lastArena.reward, lastArena.title);
		}
	}
}
