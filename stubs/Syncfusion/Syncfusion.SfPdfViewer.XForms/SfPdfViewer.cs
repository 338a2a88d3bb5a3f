// Stand-in for the Syncfusion PDF viewer (SfPdfViewer and its setting enums): opens the document with PdfSharpCore and shows a line per page.
using System.IO;
using PdfSharpCore.Pdf.IO;
using Xamarin.Forms;

namespace Syncfusion.SfPdfViewer.XForms
{
    /// <summary>
    /// A document comes from LoadDocument, InputFileStream or DocumentPath. The viewer reads it
    /// and lists its pages; Unload clears the view. The stream stays open for its owner to close.
    /// </summary>
    public class SfPdfViewer : ContentView
    {
        public static readonly BindableProperty InputFileStreamProperty =
            BindableProperty.Create(nameof(InputFileStream), typeof(Stream), typeof(SfPdfViewer), null,
                propertyChanged: (b, o, n) => ((SfPdfViewer)b).Show((Stream)n));

        public static readonly BindableProperty DocumentPathProperty =
            BindableProperty.Create(nameof(DocumentPath), typeof(string), typeof(SfPdfViewer), null,
                propertyChanged: (b, o, n) => ((SfPdfViewer)b).ShowFile((string)n));

        public Stream InputFileStream
        {
            get { return (Stream)GetValue(InputFileStreamProperty); }
            set { SetValue(InputFileStreamProperty, value); }
        }

        public string DocumentPath
        {
            get { return (string)GetValue(DocumentPathProperty); }
            set { SetValue(DocumentPathProperty, value); }
        }

        /// <summary>Kept as given; no header is drawn.</summary>
        public bool HeaderVisible { get; set; }

        /// <summary>Kept as given; no toolbar is drawn.</summary>
        public bool ToolbarVisible { get; set; }

        /// <summary>Kept as given; pages are listed one below the other.</summary>
        public ScrollMode ScrollMode { get; set; }

        // The stamp settings are kept as given; stamps are not shown or edited here.
        public bool StampDeSelectedOnOutsideTap { get; set; }

        public StampAction StampLongPressAction { get; set; }

        public StampAction StampPinchAction { get; set; }

        public StampAction StampRotateAction { get; set; }

        public StampSelectionMode StampSelectionMode { get; set; }

        public void LoadDocument(Stream stream)
        {
            Show(stream);
        }

        public void Unload()
        {
            Content = null;
        }

        private void ShowFile(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                Unload();
                return;
            }
            using (FileStream stream = File.OpenRead(path))
            {
                Show(stream);
            }
        }

        private void Show(Stream stream)
        {
            if (stream == null)
            {
                Unload();
                return;
            }
            int pageCount;
            using (PdfSharpCore.Pdf.PdfDocument document = PdfReader.Open(stream, PdfDocumentOpenMode.ReadOnly))
            {
                pageCount = document.PageCount;
            }
            StackLayout pages = new StackLayout();
            for (int i = 1; i <= pageCount; i++)
            {
                pages.Children.Add(new Label { Text = "Page " + i + " of " + pageCount });
            }
            Content = new ScrollView { Content = pages };
        }
    }

    public enum ScrollMode
    {
        PagesPerRow
    }

    public enum StampAction
    {
        None
    }

    public enum StampSelectionMode
    {
        None
    }
}
