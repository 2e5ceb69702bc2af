using System;
using System.ComponentModel.Composition;
using System.Windows;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Editor.OptionsExtensionMethods;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Text.Formatting;

namespace IxreLix {
  [Export(typeof(IViewTaggerProvider))]
  [ContentType("Basic")]
  [ContentType("CSharp")]
  [ContentType("C/C++")]
  [TagType(typeof(ValueTag))]
  [TextViewRole(PredefinedTextViewRoles.Document)]
  public class ValueTaggerProvider : IViewTaggerProvider {
    [Import]
    internal IClassifierAggregatorService AggregatorService = null;
    /// <summary>
    /// It returns null when the extension is off for this session, when the buffer is not the
    /// view's own text buffer, or when the document has no file path.
    /// </summary>
    public ITagger<T> CreateTagger<T>(ITextView textView, ITextBuffer buffer) where T : ITag {
      if (IxreLixPackage.exception_encountered) return null;
      try {
        if (buffer == null || textView.TextBuffer != buffer) return null;
        if (!buffer.Properties.ContainsProperty(typeof(ITextDocument))) return null;
        var doc = buffer.Properties.GetProperty(typeof(ITextDocument)) as ITextDocument;
        if (string.IsNullOrEmpty(doc.FilePath)) return null;
        Package.GetGlobalService(typeof(SID_InlineWatchEnsurePackageService)); // loads the package, which sets Instance
        // LateInit and ResetCheckCount run on every call, even when the buffer already has its tagger.
        IxreLixPackage.Instance.LateInit();
        Settings.ResetCheckCount();
        // Only one tagger is created per buffer because it is stored as a keyed singleton
        // property. Later views on the same buffer reuse it.
        return buffer.Properties.GetOrCreateSingletonProperty(
            Protection.Decode("XGhmJ15nbWtiWm cnT1plbl5NWmBgXms."), () => {
              var classifier = AggregatorService.GetClassifier(buffer);
              return new ValueTagger(classifier, textView, buffer) as ITagger<T>;
            });
      } catch (Exception ex) {
        // The exception is reported and null is returned, so the editor gets no tagger instead of
        // a failure.
        IxreLixPackage.ShowExceptionMsg(ex);
      }
      return null;
    }
  }

  public class ValueTag : SpaceNegotiatingAdornmentTag {
    /// <summary>
    /// The reserved width is the payload width minus its whitespace, clamped at 0. For example, 40
    /// and 12 give 28, and 10 and 12 give 0.
    /// </summary>
    public ValueTag(ValueTagPayload payload) : base(Math.Max(0,payload._width - payload._whitespace_width), 0, 0, 0, 0, PositionAffinity.Successor, payload, ValueTagger.ProviderTag) {    }
  }
}
