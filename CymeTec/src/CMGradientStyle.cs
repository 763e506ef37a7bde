/*
 * Lists the gradient styles. The first five are marked Obsolete, and the rest carry Description
 * attributes that give their display names.
 */
using System;
using System.ComponentModel;

namespace CymeTec
{
    /// <summary>
    /// Gradient Styles
    /// </summary>
    public enum CMGradientStyle
    {
        [Obsolete]
        kGradientStyleNone=0,
        [Obsolete]
        kLegacyGradientStyleDownwards,
        [Obsolete]
        kLegacyGradientStyleUpwards,
        [Obsolete]
        kLegacyGradientStyleInwards,
        [Obsolete]
        kLegacyGradientStyleOutwards,
        /// <summary>
        /// Values count up from zero in declaration order, so Linear is 5 and Diamond is 8.
        /// </summary>
        [Description("Linear")]
        kGradientStyleLinear,
        [Description("Reflected")]
        kGradientStyleReflected,
        [Description("Radial")]
        kGradientStyleRadial,
        [Description("Diamond")]
        kGradientStyleDiamond,
    };
}
