/*
 * Tries to load bytes for a stored image path; the result may be null.
 */
namespace Sydara.Prints;

public interface IPdfImagePathResolver
{
    byte[]? TryLoad(string storedPath);
}
