/*
 * Contract for a host that shows Xamarin.Forms ContentViews, either loaded as main content or
 * popped up over it with optional page data; PopupStateChange reports popup display changes by
 * name.
 */
using Xamarin.Forms;


/** @file
*
* @addtogroup Interface
* @{
* @addtogroup Container Container
* Container for views
* @{
*/
namespace Compliance.Interfaces
{
    // Methods for a "container" - something that holds views
    public interface IPageContainer
    {
        void PopupContent(ContentView view);
        void PopupContent(ContentView view, object page_data);
        void PopdownContent();
        void SetPopupContent(ContentView view, object page_data);
        void LoadContent(ContentView view, object page_data, bool no_stack = false);
        void LoadContent(ContentView view);
        event HandlePopupStateChange PopupStateChange;
    }
}
/**@}*/
/**@}*/
