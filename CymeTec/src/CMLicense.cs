// Stand-in for the licence check: the licence code algorithm is not in the tree, so no code is
// decoded and every code is refused; the program runs as its demo version.
namespace CymeTec
{
    using System.Collections.Generic;

    /// <summary>
    /// The outcome of a licence check.
    /// </summary>
    public class AuthenticateResult
    {
        public bool Valid { get; set; }

        public string Error { get; set; }

        public string DetailError { get; set; }
    }

    /// <summary>
    /// A licence code and its check. As no code can be decoded here, the licence stays that of an
    /// unlicensed copy: no serial number, no user limit, and Authenticate refuses it.
    /// </summary>
    public class CMLicense
    {
        /// <summary>
        /// Serial numbers that are refused whatever their code.
        /// </summary>
        private static List<int> blackList = new List<int>();

        private readonly LicenceType licenceType = LicenceType.None;

        /// <summary>
        /// Initializes a new instance of the <see cref="CMLicense" /> class.
        /// </summary>
        /// <param name="licenceCode">the licence code, without dashes</param>
        public CMLicense(string licenceCode)
        {
            EncryptLicence = string.Empty;
        }

        /// <summary>
        /// Gets or sets the licence in the form stored in the preferences.
        /// </summary>
        public string EncryptLicence { get; set; }

        public int SerialNumber { get; private set; }

        public int UserLimit { get; private set; }

        public static void InitBlackList(List<int> list)
        {
            blackList = list;
        }

        public AuthenticateResult Authenticate(ProductCode product, PlatformType platform, int majorVersion)
        {
            return Authenticate(product, platform, majorVersion, blackList);
        }

        public AuthenticateResult Authenticate(ProductCode product, PlatformType platform, int majorVersion, List<int> refusedSerials)
        {
            return new AuthenticateResult
            {
                Valid = false,
                Error = "Invalid licence",
                DetailError = "This licence code can't be checked, so this copy runs as the demo version."
            };
        }

        /// <summary>
        /// The kind of licence, for the About box.
        /// </summary>
        public string LicenceLimitString()
        {
            return licenceType.ToString();
        }

        /// <summary>
        /// A warning about the licence's limits; an unlicensed copy has none.
        /// </summary>
        public string LicenceWarningString()
        {
            return string.Empty;
        }
    }
}
