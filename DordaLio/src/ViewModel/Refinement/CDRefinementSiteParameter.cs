using System;

namespace DordaLio.ViewModel.Refinement
{
    // this is a handy storage bucket for when we have parameters for site motion parametrs (e.g. "xxxx", "yyyy", etc.)
    // they need to store the actual TRefinementSite pointer so that they can call functions that take the site (rather than the parameter) as a parameter.
    // In addition, the site's axis is stored so we can show the correct set of linked parameters.
    public class CDRefinementSiteParameter : CDRefinementParameter
    {
        public IntPtr Site;
        public int SiteAxis;


        public CDRefinementSiteParameter(string theName, IntPtr thePointer, IntPtr theSite) : base(theName, thePointer)
        {
            Site = theSite;
            // The axis comes from the first letter only. 'x' gives 0, 'y' gives 1, and anything
            // else, including 'z' or uppercase, gives 2. A null or empty name leaves SiteAxis at
            // 0.
            if (!string.IsNullOrEmpty(theName))
            {
                switch (theName[0])
                {
                    case 'x':
                        SiteAxis = 0;
                        break;
                    case 'y':
                        SiteAxis = 1;
                        break;
                    default:
                        SiteAxis = 2;
                        break;
                }
            }
        }

    }
}
