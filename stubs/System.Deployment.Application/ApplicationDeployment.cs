/*
 * Stand-in for ClickOnce's System.Deployment.Application.ApplicationDeployment, which .NET 10 does
 * not have. It holds only the members ClientUpdateService calls. A build of this client is never
 * network-deployed, so IsNetworkDeployed is false and CurrentDeployment throws
 * InvalidDeploymentException, as the ClickOnce class does outside a ClickOnce install; the update
 * job then takes its own "not supported" path.
 */
using System;

namespace System.Deployment.Application
{
    public sealed class ApplicationDeployment
    {
        private ApplicationDeployment()
        {
        }

        /// <summary>Always false: nothing installs this build through ClickOnce.</summary>
        public static bool IsNetworkDeployed => false;

        /// <summary>
        /// The running deployment. Throws InvalidDeploymentException when the build is not
        /// network-deployed, which here is always.
        /// </summary>
        public static ApplicationDeployment CurrentDeployment =>
            throw new InvalidDeploymentException("Application identity is not set: the application is not network-deployed.");

        /// <summary>No instance exists outside a ClickOnce install; kept for the callers.</summary>
        public Version CurrentVersion =>
            throw new InvalidDeploymentException("Application identity is not set: the application is not network-deployed.");

        /// <summary>There is no deployment server behind the stand-in, so a check cannot run.</summary>
        public UpdateCheckInfo CheckForDetailedUpdate() =>
            throw new InvalidDeploymentException("No deployment manifest: the application is not network-deployed.");

        /// <summary>There is no deployment server behind the stand-in, so an update cannot run.</summary>
        public bool Update() =>
            throw new InvalidDeploymentException("No deployment manifest: the application is not network-deployed.");
    }
}
