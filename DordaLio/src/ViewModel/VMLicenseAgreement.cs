namespace DordaLio.ViewModel
{
    /// <summary>
    /// The licence agreement, shown in MenuWindow. OK accepts it.
    /// </summary>
    public class VMLicenseAgreement : VMMenuBase
    {
        public VMLicenseAgreement()
            : base("Licence Agreement")
        {
            OkText = "Accept";
        }

        /// <summary>Gets the text of the agreement.</summary>
        public string Text { get; } =
            "This program is licensed, not sold, by its maker. The maker keeps all rights in it.\n\n" +
            "Until it is registered with a licence code issued by the maker, this copy runs as a " +
            "demonstration version, with the limits of that version.\n\n" +
            "A registered copy may be used under the terms of the licence that came with its " +
            "licence code.";
    }
}
