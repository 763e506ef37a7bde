/*
 * Names six label kinds; None comes first, so it is the default zero.
 */
namespace DordaLio.Model {
  public enum LabelType {
     None,
     TwoTheta,
     DSpacing,
     HKL,
     Blank,
     Phasename
  }
}
