using log4net;

namespace SoltaTix
{
    /// <summary>
    /// Logs the installer's errors and the start and end of each step (InstallerSteps.currentStep) through log4net.
    /// </summary>
    public class InstallerLoggingAPI : ILoggingAPI
    {
        private static readonly ILog logger = LogManager.GetLogger("SoltaTix");

        public void reportError(string message)
        {
            logger.Error(message);
        }

        public static void onStepEnded(ExitReason exitReason)
        {
            logger.InfoFormat("Step {0} ended: {1}", InstallerSteps.currentStep, exitReason);
        }

        public static void logStepStarting()
        {
            logger.InfoFormat("Step {0} starting", InstallerSteps.currentStep);
        }

        public static void logStepFailedToStart()
        {
            logger.ErrorFormat("Step {0} failed to start", InstallerSteps.currentStep);
        }
    }
}
