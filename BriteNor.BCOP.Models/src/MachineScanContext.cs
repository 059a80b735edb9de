/*
 * Holds one settable flag, OutOfMemoryDetected, which defaults to false.
 */
namespace BriteNor.BCOP.Models;

public class MachineScanContext
{
    public bool OutOfMemoryDetected { get; set; }
}
