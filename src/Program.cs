/*
 * Entry point: hands one AddInService to the Windows service control manager, which runs it.
 */
using System.ServiceProcess;

namespace AddIn.Service
{
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new AddInService());
        }
    }
}
