using System;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;

namespace IxreLix
{
	/// <summary>
	/// Draws the value boxes: for each ValueTag, an IxreLixUIElement in the space the tag reserved
	/// on its line. Visual Studio creates the listener; the listener makes one manager per view.
	/// </summary>
	[Export(typeof(IWpfTextViewCreationListener))]
	[ContentType("Basic")]
	[ContentType("CSharp")]
	[ContentType("C/C++")]
	[TextViewRole(PredefinedTextViewRoles.Document)]
	internal sealed class ValueAdornmentManager : IWpfTextViewCreationListener
	{
		/// <summary>
		/// The layer the taggers look up by the same name. It lies above the text.
		/// </summary>
		[Export(typeof(AdornmentLayerDefinition))]
		[ValueLayerName]
		[Order(After = PredefinedAdornmentLayers.Text)]
		public AdornmentLayerDefinition valueLayer = null;

		[Import]
		internal IViewTagAggregatorFactoryService TagAggregatorFactory = null;

		IWpfTextView view;
		IAdornmentLayer layer;
		ITagAggregator<ValueTag> tags;

		public ValueAdornmentManager()
		{
		}

		ValueAdornmentManager(IWpfTextView view, ITagAggregator<ValueTag> tags)
		{
			this.view = view;
			this.tags = tags;
			layer = view.GetAdornmentLayer(Protection.Decode("Pmd t a2JaZ0JnZ WJnXlBa bVxhOl 1 o a 2dmX mdtRVpyXms."));
			view.LayoutChanged += OnLayoutChanged;
			view.Closed += OnViewClosed;
		}

		public void TextViewCreated(IWpfTextView textView)
		{
			if (IxreLixPackage.exception_encountered)
				return;
			try
			{
				new ValueAdornmentManager(textView, TagAggregatorFactory.CreateTagAggregator<ValueTag>(textView));
			}
			catch (Exception ex)
			{
				IxreLixPackage.ShowExceptionMsg(ex);
			}
		}

		/// <summary>
		/// The layer drops the boxes of reformatted lines by itself, so only those lines get new
		/// ones. A tag change reformats its lines, since the tags reserve space in them.
		/// </summary>
		void OnLayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
		{
			if (IxreLixPackage.exception_encountered)
				return;
			try
			{
				foreach (var line in e.NewOrReformattedLines)
					foreach (var tagSpan in tags.GetTags(line.ExtentAsMappingSpan))
						AddBox(line, (ValueTagPayload)tagSpan.Tag.IdentityTag);
			}
			catch (Exception ex)
			{
				IxreLixPackage.ShowExceptionMsg(ex);
			}
		}

		void AddBox(ITextViewLine line, ValueTagPayload payload)
		{
			var bounds = line.GetAdornmentBounds(payload);
			if (bounds == null)
				return;
			var box = new IxreLixUIElement();
			box._payload = payload;
			box.Child = new TextBlock() { Text = payload._value, Foreground = PackageUtils.WarmForeground, FontFamily = new FontFamily("Consolas"), TextTrimming = TextTrimming.CharacterEllipsis };
			box.Background = PackageUtils.WarmBackground;
			box.BorderBrush = PackageUtils.WarmBorder;
			box.BorderThickness = new Thickness(1);
			box.Width = bounds.Value.Width;
			box.Height = bounds.Value.Height;
			Canvas.SetLeft(box, bounds.Value.Left);
			Canvas.SetTop(box, bounds.Value.Top);
			layer.AddAdornment(AdornmentPositioningBehavior.TextRelative, line.Extent, payload, box, null);
		}

		void OnViewClosed(object sender, EventArgs e)
		{
			view.LayoutChanged -= OnLayoutChanged;
			view.Closed -= OnViewClosed;
			tags.Dispose();
		}
	}

	/// <summary>
	/// Gives the adornment layer its name as MEF metadata, the same name the taggers look up.
	/// </summary>
	[MetadataAttribute]
	[AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
	public sealed class ValueLayerNameAttribute : Attribute
	{
		public string Name
		{
			get { return Protection.Decode("Pmd t a2JaZ0JnZ WJnXlBa bVxhOl 1 o a 2dmX mdtRVpyXms."); }
		}
	}
}
