/*
 * Declares a generic contract for producing a copy typed as T.
 */
namespace CymeTec
{
    public interface CMIClone<T>
    {
        T Clone();
    }
}
