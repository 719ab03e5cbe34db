/*
 * Stand-in for ClickOnce's System.Deployment.Application.DeploymentDownloadException (not in
 * .NET 10): a failed download of a new version, which ClientUpdateService catches by type.
 */
using System;

namespace System.Deployment.Application
{
    public class DeploymentDownloadException : SystemException
    {
        public DeploymentDownloadException(string message) : base(message) { }
    }
}
