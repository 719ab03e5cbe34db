/*
 * Stand-in for ClickOnce's System.Deployment.Application.InvalidDeploymentException (not in
 * .NET 10): thrown by the ApplicationDeployment stand-in when the build is not network-deployed.
 */
using System;

namespace System.Deployment.Application
{
    public class InvalidDeploymentException : SystemException
    {
        public InvalidDeploymentException(string message) : base(message) { }
    }
}
