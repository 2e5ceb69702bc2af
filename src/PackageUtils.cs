using System.Windows.Media;

namespace IxreLix
{
	/// <summary>
	/// Frozen brushes of the value boxes and popups: warm while the values are current, cold (the
	/// warm colours faded) once they are stale. Frozen brushes can be shared across threads.
	/// </summary>
	internal static class PackageUtils
	{
		public static readonly SolidColorBrush WarmBackground = Frozen(Color.FromRgb(255, 250, 205));
		public static readonly SolidColorBrush WarmBorder = Frozen(Color.FromRgb(210, 170, 60));
		public static readonly SolidColorBrush WarmForeground = Frozen(Color.FromRgb(30, 30, 30));

		// Declared after the warm brushes, which they are made from.
		public static readonly SolidColorBrush ColdBackground = Frozen(Helpers.Fade(WarmBackground.Color));
		public static readonly SolidColorBrush ColdBorder = Frozen(Helpers.Fade(WarmBorder.Color));
		public static readonly SolidColorBrush ColdForeground = Frozen(Helpers.Fade(WarmForeground.Color));

		static SolidColorBrush Frozen(Color color)
		{
			var brush = new SolidColorBrush(color);
			brush.Freeze();
			return brush;
		}
	}
}
