/*
 * Returns boolean values unchanged, defaulting to true when no argument is given.
 */
namespace Licensing;

public static class BoolHelpers
{
    public const bool DefaultEnabled = true;
    public static bool Echo(bool value = true) => value;
    public static bool EchoFlag(bool value = true) => value;
}
