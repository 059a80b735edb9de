/*
 * Names four package kinds: base, updater, plugin and tool.
 */
namespace BriteNor.BCOP.Update;

public enum PackageType
{
    Base,
    Updater,
    Plugin,
    Tool
}
