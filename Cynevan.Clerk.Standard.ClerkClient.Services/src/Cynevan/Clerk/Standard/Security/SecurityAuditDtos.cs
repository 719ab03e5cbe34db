/*
 * What the client reports to the account server's security-audit endpoints: single audit events
 * (a denied or approved tool call, an applied policy, a tampered config) and the compliance
 * snapshot of this machine. Both go out as camelCase JSON and the audit queue is kept on disk in
 * the same form.
 */
using System;
using System.Collections.Generic;

namespace Cynevan.Clerk.Standard.Security;

/// <summary>One audit event; EventType is one of SecurityAuditReporter's Event* names.</summary>
public sealed class SecurityAuditEventInputDto
{
    public string MachineName { get; set; } = "";
    public string EventType { get; set; } = "";
    public string Tool { get; set; } = "";
    public string Command { get; set; } = "";
    public string Path { get; set; } = "";
    public string RuleMatched { get; set; } = "";
    public string Decision { get; set; } = "";
    public string PolicyVersion { get; set; } = "";
    public DateTime OccurredAt { get; set; }
}

/// <summary>The machine's compliance snapshot; Status is "compliant" or "tampered".</summary>
public sealed class ComplianceReportInputDto
{
    public string MachineName { get; set; } = "";
    public string ClientVersion { get; set; } = "";
    public string ServerVersion { get; set; } = "";
    public string PolicyHash { get; set; } = "";
    public string PolicyVersion { get; set; } = "";
    public bool ConfigIntegrityOk { get; set; }
    public List<string> Tools { get; set; } = new();
    public string Detail { get; set; } = "";
    public string Status { get; set; } = "";
}
