// Stand-in for Decal, the game's add-on host (its assemblies Decal.Adapter and Decal.Interop.Core):
// only the members that ColoHelper uses, plus the host-side ones that the start program in
// stubs/DecalHost needs to load a plugin and raise the game's events. It keeps the character, the
// world and the enabled services in memory and writes the chat window to a TextWriter.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

using Decal.Adapter.Wrappers;
using Decal.Interop.Core;

namespace Decal.Adapter
{
	[AttributeUsage(AttributeTargets.Class)]
	public class FriendlyNameAttribute : Attribute
	{
		public FriendlyNameAttribute(string name) { Name = name; }
		public string Name { get; private set; }
	}

	public abstract class PluginBase
	{
		protected CoreManager Core { get; private set; }
		protected PluginHost Host { get; private set; }

		protected abstract void Startup();
		protected abstract void Shutdown();

		// Host side: hand the plugin its core and host, then start it; unloading shuts it down.
		public void Load(CoreManager core, PluginHost host)
		{
			Core = core;
			Host = host;
			Startup();
		}
		public void Unload() { Shutdown(); }
	}

	public class ChatTextInterceptEventArgs : EventArgs
	{
		public ChatTextInterceptEventArgs(string text, int color, int target)
		{
			Text = text;
			Color = color;
			Target = target;
		}
		public string Text { get; private set; }
		public int Color { get; private set; }
		public int Target { get; private set; }
		public bool Eat { get; set; }
	}

	public class ChatParserInterceptEventArgs : EventArgs
	{
		public ChatParserInterceptEventArgs(string text) { Text = text; }
		public string Text { get; private set; }
		public bool Eat { get; set; }
	}

	public class CoreManager
	{
		public CoreManager(CharacterFilter characterFilter, WorldFilter worldFilter)
		{
			CharacterFilter = characterFilter;
			WorldFilter = worldFilter;
		}

		public event EventHandler<ChatTextInterceptEventArgs> ChatBoxMessage;
		public event EventHandler<ChatParserInterceptEventArgs> CommandLineText;
		public CharacterFilter CharacterFilter { get; private set; }
		public WorldFilter WorldFilter { get; private set; }

		// Host side: a chat line arrives from the game in the main chat window.
		public void ReceiveChat(string text, int color)
		{
			if (null != ChatBoxMessage) ChatBoxMessage(this, new ChatTextInterceptEventArgs(text, color, 1));
		}

		// Host side: text typed in chat; true when a handler ate it.
		public bool ParseTyped(string text)
		{
			ChatParserInterceptEventArgs e = new ChatParserInterceptEventArgs(text);
			if (null != CommandLineText) CommandLineText(this, e);
			return e.Eat;
		}
	}
}

namespace Decal.Adapter.Wrappers
{
	public enum ObjectClass { Player, Npc, Monster, Misc }

	public enum LongValueKey { Landblock }

	public class WorldObject
	{
		readonly Dictionary<LongValueKey, int> values = new Dictionary<LongValueKey, int>();

		public WorldObject(int id, string name, ObjectClass objectClass, int container)
		{
			Id = id;
			Name = name;
			ObjectClass = objectClass;
			Container = container;
		}

		public int Id { get; private set; }
		public string Name { get; private set; }
		public ObjectClass ObjectClass { get; private set; }
		// The id of the object that holds this one, 0 when it lies in the world.
		public int Container { get; private set; }

		public int Values(LongValueKey key)
		{
			int value;
			values.TryGetValue(key, out value);
			return value;
		}

		// Host side.
		public void SetValue(LongValueKey key, int value) { values[key] = value; }
	}

	public class CreateObjectEventArgs : EventArgs
	{
		public CreateObjectEventArgs(WorldObject created) { New = created; }
		public WorldObject New { get; private set; }
	}

	public class ChangeObjectEventArgs : EventArgs
	{
		public ChangeObjectEventArgs(WorldObject changed) { Changed = changed; }
		public WorldObject Changed { get; private set; }
	}

	public class WorldFilter
	{
		readonly List<WorldObject> objects = new List<WorldObject>();

		public event EventHandler<CreateObjectEventArgs> CreateObject;
		public event EventHandler<ChangeObjectEventArgs> ChangeObject;

		public WorldObject this[int id]
		{
			get { return objects.Find(o => id == o.Id); }
		}

		public List<WorldObject> GetByObjectClass(ObjectClass objectClass)
		{
			return objects.FindAll(o => objectClass == o.ObjectClass);
		}

		// Host side: a new object comes into view in the given landblock.
		public WorldObject Create(string name, ObjectClass objectClass, int container, int landblock)
		{
			WorldObject o = new WorldObject(objects.Count + 1, name, objectClass, container);
			o.SetValue(LongValueKey.Landblock, landblock);
			objects.Add(o);
			if (null != CreateObject) CreateObject(this, new CreateObjectEventArgs(o));
			return o;
		}

		// Host side: an object in view changes.
		public void Change(WorldObject o)
		{
			if (null != ChangeObject) ChangeObject(this, new ChangeObjectEventArgs(o));
		}
	}

	public class LogoffEventArgs : EventArgs {}
	public class ChangePortalModeEventArgs : EventArgs {}

	public class CharacterFilter
	{
		public CharacterFilter(int id, string name, string server)
		{
			Id = id;
			Name = name;
			Server = server;
		}

		public int Id { get; private set; }
		public string Name { get; private set; }
		public string Server { get; private set; }

		public event EventHandler LoginComplete;
		public event EventHandler<LogoffEventArgs> Logoff;
		public event EventHandler<ChangePortalModeEventArgs> ChangePortalMode;

		// Host side: the character enters the world, leaves it, or comes out of a portal.
		public void CompleteLogin()
		{
			if (null != LoginComplete) LoginComplete(this, EventArgs.Empty);
		}
		public void LogOff()
		{
			if (null != Logoff) Logoff(this, new LogoffEventArgs());
		}
		public void ExitPortal()
		{
			if (null != ChangePortalMode) ChangePortalMode(this, new ChangePortalModeEventArgs());
		}
	}

	public class PluginHost
	{
		public PluginHost(CoreManager core, TextWriter chatWindow)
		{
			Actions = new HostActions(core, chatWindow);
			Underlying = new PluginSite();
		}

		public HostActions Actions { get; private set; }
		public PluginSite Underlying { get; private set; }
	}

	public class HostActions
	{
		readonly CoreManager core;
		readonly TextWriter chatWindow;

		public HostActions(CoreManager core, TextWriter chatWindow)
		{
			this.core = core;
			this.chatWindow = chatWindow;
		}

		public void AddChatText(string text, int color, int window)
		{
			chatWindow.WriteLine("[chat {0}] {1}", color, text);
		}

		// The text goes through the chat parser as if typed; what no plugin eats goes to the game.
		public void InvokeChatParser(string text)
		{
			if (!core.ParseTyped(text)) chatWindow.WriteLine("[to game] {0}", text);
		}
	}

	// Per-event argument types of the host that ColoHelper names in handlers it never attaches.
	public class AcceptTradeEventArgs : EventArgs {}
	public class AddTradeItemEventArgs : EventArgs {}
	public class ApproachVendorEventArgs : EventArgs {}
	public class DeclineTradeEventArgs : EventArgs {}
	public class EndTradeEventArgs : EventArgs {}
	public class EnterTradeEventArgs : EventArgs {}
	public class FailToAddTradeItemEventArgs : EventArgs {}
	public class MoveObjectEventArgs : EventArgs {}
	public class ReleaseObjectEventArgs : EventArgs {}
	public class ResetTradeEventArgs : EventArgs {}
	public class SpellCastEventArgs : EventArgs {}
	public class ChangeEnchantmentsEventArgs : EventArgs {}
	public class ChangeFellowshipEventArgs : EventArgs {}
	public class ChangePlayerEventArgs : EventArgs {}
	public class SettingsEventArgs : EventArgs {}
	public class ChangeShortcutEventArgs : EventArgs {}
	public class ChangeSpellbarEventArgs : EventArgs {}
	public class ChangeVitalEventArgs : EventArgs {}
	public class ChangeExperienceEventArgs : EventArgs {}
	public class DeathEventArgs : EventArgs {}
	public class LoginEventArgs : EventArgs {}
	public class SpellbookEventArgs : EventArgs {}
	public class StatusMessageEventArgs : EventArgs {}
}

namespace Decal.Interop.Core
{
	// One entry of Decal's configuration, handed to plugins as a COM object that they release.
	[ComImport, Guid("5B1D2C3E-7A41-4C2B-9E0D-3F6A8C1B2D40"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface DecalEnum
	{
		bool Enabled { get; }
	}

	[ComVisible(true), ClassInterface(ClassInterfaceType.None)]
	public class ConfigurationEntry : DecalEnum
	{
		readonly bool enabled;

		public ConfigurationEntry(bool enabled) { this.enabled = enabled; }
		public bool Enabled { get { return enabled; } }
	}

	public class PluginSite
	{
		public PluginSite() { Decal = new DecalCore(); }
		public DecalCore Decal { get; private set; }
	}

	public class DecalCore
	{
		readonly List<Guid> services = new List<Guid>();

		// Host side: a service such as Virindi View Service is installed and enabled.
		public void EnableService(Guid service) { services.Add(service); }

		public DecalEnum get_Configuration(string collection, ref Guid key)
		{
			ConfigurationEntry entry = new ConfigurationEntry("Services".Equals(collection) && services.Contains(key));
			// Mono hands its own COM wrapper of a managed object back as that object, which
			// Marshal.ReleaseComObject refuses; a copy of the interface pointer gives a real one.
			IntPtr unknown = Marshal.GetIUnknownForObject(entry);
			IntPtr copy = Marshal.AllocHGlobal(2 * IntPtr.Size);
			Marshal.WriteIntPtr(copy, Marshal.ReadIntPtr(unknown));
			Marshal.WriteIntPtr(copy, IntPtr.Size, Marshal.ReadIntPtr(unknown, IntPtr.Size));
			DecalEnum config = (DecalEnum)Marshal.GetObjectForIUnknown(copy);
			Marshal.Release(unknown);
			return config;
		}
	}
}
