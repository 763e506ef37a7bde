using System.Windows.Input;

namespace DordaLio.ViewModel
{
    /// <summary>
    /// The notice shown while the program runs as its demonstration version: it offers to buy a
    /// licence or to enter one.
    /// </summary>
    public class VMDemo
    {
        public VMDemo(ICommand buy, ICommand resetLicence)
        {
            BuyCommand = buy;
            ResetLicenceCommand = resetLicence;
        }

        /// <summary>Gets the command that opens the maker's sales page.</summary>
        public ICommand BuyCommand { get; }

        /// <summary>Gets the command that opens the window where a licence is entered.</summary>
        public ICommand ResetLicenceCommand { get; }
    }
}
