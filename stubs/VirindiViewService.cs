// Stand-in for Virindi View Service, the HUD library of Decal plugins: only the members that
// ColoHelper uses. It draws nothing; it keeps each view that is open, with its controls, their
// rectangles and texts, so that the start program can print the HUD as text and a test can read it.
using System;
using System.Collections.Generic;
using System.Drawing;

using VirindiViewService.Controls;

namespace VirindiViewService
{
	public enum WriteTextFormats { Center, VerticalCenter, Top }

	public class ACImage
	{
		public ACImage(Color color) {}
	}

	public class HudView : IDisposable
	{
		// The views open now, in the order they were made.
		public static readonly List<HudView> Open = new List<HudView>();

		public HudView(string title, int width, int height, ACImage background, bool option)
		{
			Height = height;
			Controls = new ViewControls();
			Open.Add(this);
		}

		public int Alpha { get; set; }
		public int Icon { get; set; }
		public bool Visible { get; set; }
		public bool UserGhostable { get; set; }
		public bool Ghosted { get; set; }
		public bool UserMinimizable { get; set; }
		public bool UserAlphaChangeable { get; set; }
		public bool ShowIcon { get; set; }
		public bool ShowInBar { get; set; }
		public bool ClickThrough { get; set; }
		public Point Location { get; set; }
		public int Height { get; set; }
		public ViewControls Controls { get; private set; }

		// The stand-in stores no user settings, so there are none to load.
		public void LoadUserSettings() {}

		public void Dispose() { Open.Remove(this); }
	}

	public class ViewControls
	{
		public HudControl HeadControl { get; set; }

		public HudControl[] ChildrenOf(HudControl parent)
		{
			HudFixedLayout layout = parent as HudFixedLayout;
			return (null == layout) ? new HudControl[0] : layout.Children.ToArray();
		}
	}
}

namespace VirindiViewService.Controls
{
	public class HudControl : IDisposable
	{
		// Where the control's layout placed it.
		public Rectangle Bounds { get; internal set; }

		// Nothing is drawn, so there is nothing to free.
		public void Dispose() {}
	}

	public class HudFixedLayout : HudControl
	{
		internal readonly List<HudControl> Children = new List<HudControl>();

		public void AddControl(HudControl control, Rectangle bounds)
		{
			control.Bounds = bounds;
			Children.Add(control);
		}

		public void RemovedChild(HudControl control) { Children.Remove(control); }
	}

	public class HudStaticText : HudControl
	{
		public string Text { get; set; }
		public Color TextColor { get; set; }
		public int FontHeight { get; set; }
		public string FontName { get; set; }
		public WriteTextFormats TextAlignment { get; set; }
	}
}
