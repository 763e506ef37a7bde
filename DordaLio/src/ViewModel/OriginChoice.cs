/*
 * Origin choices, each with a Description attribute holding its display text.
 */
namespace DordaLio.ViewModel {
  using System.ComponentModel;

  public enum OriginChoice {
    [Description("Default")]
    Default = 0x00,
    [Description("1")]
    One = 0x01,
    [Description("2")]
    Second = 0x02
  }
}
