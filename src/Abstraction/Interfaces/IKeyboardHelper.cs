/*
 * Declares a single operation that hides the on-screen keyboard.
 */
namespace MobileThinClient.Abstraction.Interfaces
{
	public interface IKeyboardHelper
	{
		void HideKeyboard();
	}
}
