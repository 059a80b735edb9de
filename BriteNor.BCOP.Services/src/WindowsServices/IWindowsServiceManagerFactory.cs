/*
 * Creates service managers from either a service name or a pid value.
 */
namespace BriteNor.BCOP.Services.WindowsServices;

public interface IWindowsServiceManagerFactory
{
    IWindowsServiceManager CreateWindowsServiceManager(string serviceName);
    IWindowsServiceManager CreateWindowsServiceManager(uint pid);
}
