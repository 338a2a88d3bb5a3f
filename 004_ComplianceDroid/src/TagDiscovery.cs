using System;
using System.Threading.Tasks;
using Android.Content;

namespace Compliance.Droid
{
    public delegate void HandleTagDiscovered(TagInfo tag);
    public delegate void HandleTagNotDiscovered(Exception e);

    /// <summary>
    /// Resolves a tag's technologies into a TagInfo off the calling thread, so the exchange that
    /// the result starts never runs on the main thread.
    /// </summary>
    public class TagDiscovery
    {
        public event HandleTagDiscovered TagDiscovered;
        public event HandleTagNotDiscovered TagNotDiscovered;

        /// <param name="intent">The intent that brought the tag; empty for reader mode.</param>
        public TagDiscovery(Intent intent)
        {
        }

        public void Execute(Android.Nfc.Tag tag)
        {
            _ = Task.Run(() =>
            {
                TagInfo info;
                try
                {
                    info = new TagInfo(tag);
                    if (!info.TechFound && info.Ndef == null)
                        throw new Exception("No supported technology on tag");
                }
                catch (Exception e)
                {
                    TagNotDiscovered?.Invoke(e);
                    return;
                }
                TagDiscovered?.Invoke(info);
            });
        }
    }
}
