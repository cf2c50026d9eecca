/*
 * Chooses between one shared viewer window and windows tracked per project or package.
 */
namespace SsmsPygmyExtension.Options
{
    public enum PygmyWindowReuseMode
    {
        SingleWindow = 0,
        TrackProjectOrPackage = 1
    }
}
