/*
 * Creates WindowsServiceManager instances, each with its own logger from the shared logger
 * factory. A manager is built either from a service name or from a process id that is first
 * resolved to a service name through a WMI query on Win32_Service.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Management;
using System.Runtime.Versioning;

namespace BriteNor.BCOP.Services.WindowsServices
{
    [SupportedOSPlatform("windows")]
    public class WindowsServiceManagerFactory : IWindowsServiceManagerFactory
    {
        private readonly ILoggerFactory _loggerFactory;

        public WindowsServiceManagerFactory(ILoggerFactory loggerFactory)
        {
            _loggerFactory = loggerFactory;
        }



        public IWindowsServiceManager CreateWindowsServiceManager(string serviceName)
        {
            return new WindowsServiceManager(_loggerFactory.CreateLogger<WindowsServiceManager>(), serviceName);
        }

        /// <summary>
        /// This method can fail if the service has an empty name!
        /// </summary>
        public IWindowsServiceManager CreateWindowsServiceManager(uint pid)
        {
            return CreateWindowsServiceManager(GetServiceNameByProcessId(pid));
        }


        private static string GetServiceNameByProcessId(uint pid)
        {
            using ManagementObjectSearcher searcher = new("SELECT * FROM Win32_Service WHERE ProcessId='" + pid + "'");
            using var results = searcher.Get();
            // Only the first matching service is used. If there is no match,
            // ServiceNotFoundByPidException is thrown, and a Name that is null or not a string
            // throws a general Exception.
            foreach (ManagementObject queryObj in results)
            {
                using (queryObj)
                {
                    return queryObj["Name"] as string ?? throw new Exception($"Can not determine Service Name for PID '{pid}'");
                }
            }

            throw new ServiceNotFoundByPidException(pid);
        }


    }


}
