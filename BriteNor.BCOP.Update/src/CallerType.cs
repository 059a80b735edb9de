/*
 * Names the two kinds of update caller, an executable or a service.
 */
namespace BriteNor.BCOP.Update;

public enum CallerType
{
    Executable,
    Service
}
