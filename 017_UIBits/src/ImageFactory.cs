/*
 * Gives lazily created, single-instance access to images and other files embedded as manifest
 * resources in this assembly. Callers pass the full resource name. GetImageStream and GetAsset
 * return the open stream, which the caller must close, or null when no resource has that name.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using ComplianceDebug;
using Xamarin.Forms;

namespace UIBits
{
    public class ImageFactory
    {
        private List<StreamIndex> Streams;

        private static ImageFactory _instance;

        public static ImageFactory Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new ImageFactory();
                return _instance;
            }
        }

        private ImageFactory()
        {
            Streams = new List<StreamIndex>();
        }

        public Stream GetImageStream(string name)
        {
            return GetType().Assembly.GetManifestResourceStream(name);
        }

        public ImageSource GetImage(string name)
        {
            // The stream is opened only to log a missing name and is closed at once.
            // ImageSource.FromResource loads the resource again by itself.
            var stream = GetType().Assembly.GetManifestResourceStream(name);
            if (stream == null)
                ComplianceDebug.Log.Error($"Failed to load image {name}");
            else
                stream.Close();
            var image = ImageSource.FromResource(name, GetType().Assembly);
            return image;
        }

        public Stream GetAsset(string asset)
        {
            return GetType().Assembly.GetManifestResourceStream(asset);
        }
    }
}
