/*
 * Progress display calls. Cancellation is passed in as an ICommand, and maximum is a nullable
 * double.
 */
using System.Windows.Input;

namespace DordaLio.Services
{
	public interface IProgressBarService
	{
		void Show(string msg, ICommand cancelCommand, double? maximum);
		void Show(string msg);
		void ShowSync(string msg, ICommand cancelCommand);
		void SetProgress(double percentage);
		void IncrementProgress(double? maximum = null);
		void Reset();
		void Hide();
	}
}
