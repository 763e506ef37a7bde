/*
 * Declares a Show that takes a message and a parameterless Hide.
 */
namespace DordaLio.Services
{
	public interface IMessageSender
	{
		void Show(string msg);
		void Hide();
	}
}
