using System;
using System.Collections.Generic;
using CymeTec;
using Prism.Mvvm;

namespace DordaLio.ViewModel
{
    /// <summary>
    /// The licence entry: the licensee's name and organisation and the licence code. A code is
    /// saved only when it passes the licence check for this version. Fody raises PropertyChanged
    /// from the setters.
    /// </summary>
    public class VMPersonalize : BindableBase
    {
        private readonly Action<string, string, string> save;

        /// <param name="save">Stores the user name, organisation and licence code once the code is valid.</param>
        public VMPersonalize(Action<string, string, string> save)
        {
            this.save = save;
        }

        public string UserName { get; set; }

        /// <summary>Gets or sets the licensee's organisation.</summary>
        public string UserAddress { get; set; }

        public string LicenceCode { get; set; }

        /// <summary>Gets or sets the program's version, shown in the window.</summary>
        public string Version { get; set; }

        /// <summary>Gets or sets the major version the licence code must be valid for.</summary>
        public int MajorVersion { get; set; }

        /// <summary>Gets or sets the serial numbers that are refused whatever their code.</summary>
        public List<int> BlackList { get; set; }

        /// <summary>Gets why the last code was refused; null before a refusal.</summary>
        public string Error { get; private set; }

        /// <summary>
        /// Checks the licence code (dashes are ignored) and, if it is valid, saves the entries.
        /// </summary>
        /// <returns>Whether the entries were saved.</returns>
        public bool Save()
        {
            string code = (LicenceCode ?? string.Empty).Replace("-", "").Trim();
            AuthenticateResult result = new CMLicense(code).Authenticate(ProductCode.CrystalDiffract, PlatformType.Windows, MajorVersion, BlackList ?? new List<int>());
            if (!result.Valid)
            {
                Error = result.Error + ": " + result.DetailError;
                return false;
            }

            save(UserName, UserAddress, code);
            return true;
        }
    }
}
