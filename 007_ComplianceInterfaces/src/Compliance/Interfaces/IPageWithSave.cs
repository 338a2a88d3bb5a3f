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
    /// <summary>
    /// An extension of the IPage interface that handles a Save function.
    /// 
    /// Pages with a Save button (either embedded as a content element or reached
    /// via a hamburger menu should implement this interface. This provides a
    /// consistent way to save the data being edited on the Page.
    /// </summary>
    public interface IPageWithSave:IPage
    {
        /// <summary>
        /// Save takes nothing and returns nothing, so a page saves from its own edited state and
        /// the caller learns of no outcome through this call.
        /// </summary>
        void Save();
    }
}
/**@}*/
/**@}*/
