/*
 * Keeps one lazily created instance holding a list of views, and each view is built at most once.
 * GetView<T> creates and stores a view on its first request. GetView(string) only finds views
 * already stored that way.
 */
using ComplianceDebug;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace Compliance
{
    public class PageFactory
    {
        private static PageFactory _instance;
        private List<PageIndex> _pages;
       
        public static PageFactory Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new PageFactory();
                }

                return _instance;
            }
        }

        private PageFactory()
        {
            _pages = new List<PageIndex>();
        }

        public ContentView GetView<T>() where T : ContentView, new()
        {
            // Matches the exact runtime type, so a stored view of a type derived from T is not
            // returned for T.
            var d = _pages.FirstOrDefault(f => f.View.GetType() == typeof(T));
            if (d == null)
            {
                d = new PageIndex();
                d.View = new T();
                // The key is the namespace-qualified type name, which callers must pass to
                // GetView(string).
                d.Name = d.View.GetType().FullName;
                _pages.Add(d);
            }
            return d.View;
        }

		public ContentView GetView(string name)
        {
            // A case-sensitive name comparison, so any difference in case gives no match.
            var d = _pages.FirstOrDefault(f => f.Name == name);
            if (d == null)
            {
				Log.Error("Page not available: " + name);
                return null;
            }
            return d.View;
        }
    }

    public class PageIndex
    {
        public string Name { get; set; }
        public ContentView View { get; set; }
    }
}
