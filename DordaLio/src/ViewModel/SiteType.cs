/*
 * Three site kinds, numbered from zero, with None as default.
 */
namespace DordaLio.ViewModel {
  public enum SiteType {
    None,
    Uiso,
    Uij
  }
}
