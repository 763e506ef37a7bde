/*
 * Declares the calls that open the app's windows and dialogs. Dialog calls return a nullable bool.
 * About takes two Prism NavigationParameters, one for input and one for output. The trajectory and
 * correlation-matrix views come as Show and Hide pairs, and each Show has a keepOpen flag.
 */
using Prism.Regions;

namespace DordaLio.Services
{
	public interface INavigationService
	{
		void ShowPreferencesWindow();
		bool? ShowLicenceAgreement();
		/// <summary>The OK/Cancel dialog showing the view model; true for OK.</summary>
		bool? ShowMenuWindow(DordaLio.ViewModel.VMMenuBase viewModel);
		bool? ShowDemo();
		bool? ShowPersonalize();
		void ShowAbout(NavigationParameters inputParameters, NavigationParameters outParameters);
		void ShowRegistration(NavigationParameters parameters);


		bool? ShowGallery(bool inNewWindow = true, bool startup = false);
		bool? ShowLibrary();
		void ShowRefinement(DordaLio.ViewModel.VMRefinement refinement);
		void ShowRefinementTrajectory(bool keepOpen = false);
		void HideRefinementTrajectory();
		void ShowRefinementCorrelationMatrix(bool keepOpen = false);
		void HideRefinementCorrelationMatrix();

		void ShowOutputLog();
	}
}
