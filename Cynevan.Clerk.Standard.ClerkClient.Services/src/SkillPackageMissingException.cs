/*
 * Raised when the market answers a package download with 403 or 404: the skill's package is
 * missing on the server or not open to this user, as opposed to a network or server failure.
 */
using System;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public sealed class SkillPackageMissingException : Exception
{
    public SkillPackageMissingException() : base("skill package missing on the server") { }
}
