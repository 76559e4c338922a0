/*
 * Hands control of the process to the Windows service control manager, hosting one Service1
 * instance.
 */
using System.ServiceProcess;
namespace SmsconService
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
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
