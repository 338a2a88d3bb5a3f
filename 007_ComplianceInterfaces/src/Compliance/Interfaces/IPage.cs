/** @file
*
* @addtogroup Interface
* @{
* @addtogroup page Pages
* Description of pages
* @{
*/
namespace Compliance.Interfaces
{
    // A delegate, used to notify a change of display state with regards to popups
    public delegate void HandlePopupStateChange(string name, bool popup);

    // Methods to control display of a View
    public interface IPage
    {
        /// <summary>
        /// page_data is untyped, so each page must know what its caller passes in.
        /// </summary>
        void Open(IPageContainer pageContainer, object page_data);
        /// <summary>
        /// Ends the page opened by Open.
        /// </summary>
        void Close();
    }
}
/**@}*/
/**@}*/
