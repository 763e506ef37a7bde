/*
 * Declares cancellation checks, integer progress, messages and an object result.
 */
namespace DordaLio.Services
{
	public interface IProgressManager
	{
		void Cancel();
		bool IsCancel();
		void SetProgress(int progress);
		void ShowMessage(string message);
		void SetResult(object result);
	}
}
