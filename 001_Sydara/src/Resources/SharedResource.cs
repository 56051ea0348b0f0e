/*
 * Declares an empty sealed class with no members of its own.
 */
namespace Sydara.Resources;

public sealed class SharedResource;
