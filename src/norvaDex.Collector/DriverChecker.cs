/*
 * Reports whether a named Windows service is installed and not set to Disabled, writing its status
 * to the trace output.
 */
using System.ServiceProcess;

namespace norvaDex.Collector;

class DriverChecker
{
    public static bool IsDriverRunning(string drivername)
    {
        try
        {
            using ServiceController serviceController = new ServiceController(drivername);
            System.Diagnostics.Trace.WriteLine($"Driver {drivername} service status: {serviceController.Status}");
            // Returns true even for a stopped service; the status above is only traced.
            return serviceController.StartType != ServiceStartMode.Disabled;
        }
        catch (InvalidOperationException)
        {
            System.Diagnostics.Trace.WriteLine($"Driver {drivername} does not exist.");
            return false;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine("An error occurred while checking the " + drivername + " driver: " + ex.Message);
            return false;
        }
    }
}
