using System;
using System.Reflection;
using System.ServiceModel;
using COM.Dynamsoft.SCM.Framework;

namespace COM.Dynamsoft.SCM.WebService
{
    /// <summary>
    /// The system service's host: as it opens, before its listeners do, it starts the system
    /// service's workers, and only then counts the server's start as completed.
    /// </summary>
    public class SystemServiceHost : ServiceHost
    {
        public SystemServiceHost(Type serviceType, params Uri[] baseAddresses)
            : base(serviceType, baseAddresses)
        {
        }

        protected override void OnOpening()
        {
            base.OnOpening();
            try
            {
                GlobalController.StartTemporaryDirController();
                GlobalController.StartEmailService();
                GlobalController.bServerStartCompleted = true;
            }
            catch (Exception exp)
            {
                ServerLogHelper.WriteNormalLog(MethodBase.GetCurrentMethod(), "Failed to start the system service: " + exp.Message);
            }
        }
    }
}
