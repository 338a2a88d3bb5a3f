/*
 * Platform hook to hide or show the on-screen keyboard.
 */
namespace ComplianceInterfaces
{
    public interface IKeyboardHelper
    {
        void HideKeyboard();
        void ShowKeyboard();
    }
}
