using System.Management;
using System.ServiceProcess;

namespace DaldaDex
{
    public static class ServiceHelper
    {
        /// <summary>
        /// Sets the service's start mode through WMI's Win32_Service.ChangeStartMode, which takes
        /// the mode's name (Automatic, Manual, Disabled). A null service is left alone; the caller
        /// reports it.
        /// </summary>
        public static void ChangeStartMode(ServiceController service, ServiceStartMode startMode)
        {
            if (service == null)
                return;

            using (var wmiService = new ManagementObject($"Win32_Service.Name='{service.ServiceName}'"))
            {
                wmiService.InvokeMethod("ChangeStartMode", new object[] { startMode.ToString() });
            }
        }
    }
}
