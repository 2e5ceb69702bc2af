using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace IxreLix
{
	/// <summary>
	/// The popups that show a value in full: the pinned ones of the current scope, recorded in
	/// Settings.pinnedPopups, and one hover popup.
	/// </summary>
	internal class ListManager
	{
		public static readonly ListManager Instance = new ListManager();

		string scope = "";
		// False until the first stop and after RemoveAll, so the next SetScope reopens the pins.
		bool pinsShown = false;
		bool isStale = false;
		readonly Dictionary<string, Popup> pinned = new Dictionary<string, Popup>();
		Popup hover;
		string hoverIdentifier;

		/// <summary>
		/// Called at each stop. When the scope (file and function) changes, the old scope's pinned
		/// popups close and the new scope's open again where they were left.
		/// </summary>
		public void SetScope(string filePath, string scopeName)
		{
			var newScope = Utility.ParsedFileName(filePath, scopeName);
			if (pinsShown && newScope == scope)
				return;
			ClosePinned();
			scope = newScope;
			pinsShown = true;
			Dictionary<string, PinnedPopup> pins;
			if (Settings.pinnedPopups.TryGetValue(scope, out pins))
				foreach (var pin in pins.Values)
					pinned[pin.identifier] = Open("", null, pin);
		}

		/// <summary>
		/// A click on a value box pins its popup, or unpins it; the pointer moving on a box opens
		/// the hover popup.
		/// </summary>
		public void MouseUp(IxreLixUIElement element, bool clicked)
		{
			var identifier = element._payload._identifier;
			if (!clicked)
			{
				if (Settings.hoverPopups && hover == null && !pinned.ContainsKey(identifier))
				{
					hover = Open(element._payload._fullValue, element, null);
					hoverIdentifier = identifier;
				}
				return;
			}
			CloseHover();
			var pins = Settings.pinnedPopups.GetOrAdd(scope, Settings.CreatePopupDictionary);
			Popup popup;
			if (pinned.TryGetValue(identifier, out popup))
			{
				popup.IsOpen = false;
				pinned.Remove(identifier);
				pins.Remove(identifier);
			}
			else
			{
				var corner = element.PointToScreen(new Point(0, element.ActualHeight));
				var pin = new PinnedPopup() { scope = scope, identifier = identifier, x = (int)corner.X, y = (int)corner.Y, width = 320, height = 120 };
				pins[identifier] = pin;
				pinned[identifier] = Open(element._payload._fullValue, null, pin);
			}
			Settings.Save();
		}

		public void MouseLeave(IxreLixUIElement element)
		{
			CloseHover();
		}

		/// <summary>
		/// New values of the open popups, keyed by expression as the value boxes are.
		/// </summary>
		public void UpdateValues(Dictionary<string, WatchValue> values)
		{
			WatchValue value;
			foreach (var kvp in pinned)
				if (values.TryGetValue(kvp.Key, out value))
					TextOf(kvp.Value).Text = value.formattedValue;
			if (hover != null && values.TryGetValue(hoverIdentifier, out value))
				TextOf(hover).Text = value.formattedValue;
		}

		public void SetStale(bool isStale)
		{
			this.isStale = isStale;
			foreach (var popup in pinned.Values)
				Paint(popup);
			if (hover != null)
				Paint(hover);
		}

		/// <summary>
		/// Closes every popup. The pins stay recorded.
		/// </summary>
		public void RemoveAll()
		{
			ClosePinned();
			CloseHover();
			pinsShown = false;
		}

		/// <summary>
		/// A pinned popup opens where it was left, at its recorded size; a hover popup opens under
		/// its value box.
		/// </summary>
		Popup Open(string text, UIElement box, PinnedPopup pin)
		{
			var textBlock = new TextBlock() { Text = text, TextWrapping = TextWrapping.Wrap, FontFamily = new FontFamily("Consolas") };
			var border = new Border() { BorderThickness = new Thickness(1), Padding = new Thickness(3) };
			var popup = new Popup() { Child = border, StaysOpen = true };
			if (pin != null)
			{
				border.Child = new ScrollViewer() { Content = textBlock, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
				border.Width = pin.width;
				border.Height = pin.height;
				popup.Placement = PlacementMode.AbsolutePoint;
				popup.HorizontalOffset = pin.x;
				popup.VerticalOffset = pin.y;
			}
			else
			{
				border.Child = textBlock;
				border.MaxWidth = 600;
				border.MaxHeight = 400;
				popup.PlacementTarget = box;
				popup.Placement = PlacementMode.Bottom;
			}
			Paint(popup);
			popup.IsOpen = true;
			return popup;
		}

		void Paint(Popup popup)
		{
			var border = (Border)popup.Child;
			border.Background = isStale ? PackageUtils.ColdBackground : PackageUtils.WarmBackground;
			border.BorderBrush = isStale ? PackageUtils.ColdBorder : PackageUtils.WarmBorder;
			TextOf(popup).Foreground = isStale ? PackageUtils.ColdForeground : PackageUtils.WarmForeground;
		}

		static TextBlock TextOf(Popup popup)
		{
			var content = ((Border)popup.Child).Child;
			var scrollViewer = content as ScrollViewer;
			return (TextBlock)(scrollViewer != null ? scrollViewer.Content : content);
		}

		void ClosePinned()
		{
			foreach (var popup in pinned.Values)
				popup.IsOpen = false;
			pinned.Clear();
		}

		void CloseHover()
		{
			if (hover != null)
				hover.IsOpen = false;
			hover = null;
			hoverIdentifier = null;
		}
	}
}
