/*
 * The kinds of license: a trial or a full one.
 */
namespace Renrevel
{
    public enum LicenseType
    {
        Trial,
        Full
    }
}
