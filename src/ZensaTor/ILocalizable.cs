/*
 * Declares a single parameterless method, applyLanguage, for types to implement.
 */
namespace ZensaTor;



public interface ILocalizable
{
    void applyLanguage();
}
