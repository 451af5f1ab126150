/*
 * Hands one Service1 instance to ServiceBase.Run, which blocks while the service control manager
 * drives it.
 */
using System.ServiceProcess;

namespace ScheduleDeleteFile
{
    static class Program
    {
        static void Main()
        {
            
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new Service1()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
