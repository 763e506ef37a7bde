/*
 * Ask returns a bool answer; the other three methods return nothing.
 */
namespace DordaLio.Services
{
	public interface IDisplayMessage
	{
		bool Ask(string title, string msg);
		void ShowAlert(string title, string msg);
		void ShowWarning(string title, string msg);
		void ShowInformation(string title, string msg);
	}
}
