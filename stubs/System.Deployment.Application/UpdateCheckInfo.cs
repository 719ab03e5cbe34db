/*
 * Stand-in for ClickOnce's System.Deployment.Application.UpdateCheckInfo (not in .NET 10): the
 * answer of ApplicationDeployment.CheckForDetailedUpdate, with the members ClientUpdateService reads.
 */
using System;

namespace System.Deployment.Application
{
    public sealed class UpdateCheckInfo
    {
        public bool UpdateAvailable { get; }
        public Version? AvailableVersion { get; }
        public bool IsUpdateRequired { get; }
    }
}
