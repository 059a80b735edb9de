/*
 * Raised when Process.Start returns no process; the message names the executable.
 */
namespace BriteNor.BCOP.Update;

public class ProcessStartFailedException : Exception
{
    public ProcessStartFailedException(System.Diagnostics.ProcessStartInfo processStartInfo) : base($"The process failed to start: {processStartInfo.FileName}.")
    {
    }
}
