using System.ServiceProcess;
using AddIn.Service.AddIn;

namespace AddIn.Service
{
    /// <summary>
    /// The Windows service. OnStart runs InitializeProcess, so when that throws the service does
    /// not start.
    /// </summary>
    public class AddInService : ServiceBase
    {
        AddInFunctions addInFunctions;

        public AddInService()
        {
            ServiceName = "AddIn.Service";
        }

        protected override void OnStart(string[] args)
        {
            addInFunctions = new AddInFunctions();
            addInFunctions.InitializeProcess();
        }
    }
}
