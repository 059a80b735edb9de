namespace BriteNor.BCOP.Services.WindowsServices
{
    /// <summary>
    /// Represents an exception that is thrown when a Windows service with
    /// a specific PID can not be found.
    /// </summary>
    public class ServiceNotFoundByPidException : Exception
    {
        /// <summary>
        /// Constructs a new instance of ServiceNotFoundByPidException
        /// </summary>
        /// <param name="pid">The PID of the Windows service.</param>
        public ServiceNotFoundByPidException(uint pid) : base($"No Windows service found for PID '{pid}'")
        {
        }
    }
}
