// Stand-in for MdXaml (not served here): a FlowDocumentScrollViewer whose Markdown property is
// rendered into its document by Markdig.Wpf.
using System.Windows;
using System.Windows.Controls;

namespace MdXaml
{
    public class MarkdownScrollViewer : FlowDocumentScrollViewer
    {
        public static readonly DependencyProperty MarkdownProperty = DependencyProperty.Register(
            nameof(Markdown), typeof(string), typeof(MarkdownScrollViewer),
            new PropertyMetadata(null, (d, e) => ((MarkdownScrollViewer)d).Render((string)e.NewValue)));

        public string Markdown
        {
            get => (string)GetValue(MarkdownProperty);
            set => SetValue(MarkdownProperty, value);
        }

        private void Render(string markdown)
        {
            Document = Markdig.Wpf.Markdown.ToFlowDocument(markdown ?? string.Empty);
        }
    }
}
