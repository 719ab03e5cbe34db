/*
 * The records of a recorded workflow: RecorderState (where the recorder stands), RecorderBundle
 * (the recording's events and the per-app steps RecorderBundleBuilder cut from them) and Analysis
 * with its AnalysisSteps (the model's reading of the recording, as Describer.ParseAnalysis fills it
 * under RecorderJson.Options and SkillMdRenderer turns it into SKILL.md). Plain data, no logic.
 */
using System;
using System.Collections.Generic;
using Cynevan.Clerk.Standard.ClerkClient.Models;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

/// <summary>Idle → Recording → Stopped (bundle ready) → Analyzing → Stopped; Save or ResetToIdle end in Idle.</summary>
public enum RecorderState
{
    Idle,
    Recording,
    Stopped,
    Analyzing
}

/// <summary>One recording: its name, start, length, every event in time order and the steps cut from them.</summary>
public class RecorderBundle
{
    public string Name { get; set; } = "";
    public DateTime StartedAt { get; set; }
    public long DurationMs { get; set; }
    public List<RecEvent> Events { get; set; } = new();
    public List<RecorderStep> Steps { get; set; } = new();
}

/// <summary>
/// A stretch of time in one application. Times are milliseconds from the recording's start;
/// PrimaryTitle is the window title that held the focus longest within the step.
/// </summary>
public class RecorderStep
{
    public string App { get; set; } = "";
    public string PrimaryTitle { get; set; } = "";
    public long StartMs { get; set; }
    public long EndMs { get; set; }
    public List<string> Titles { get; set; } = new();
    public List<string> Urls { get; set; } = new();
    public int Clicks { get; set; }
    public int Keys { get; set; }
    public int Scrolls { get; set; }
    public List<string> Shortcuts { get; set; } = new();
    public List<string> Clipboard { get; set; } = new();
}

/// <summary>The stage-1 model's reading of a recording; IntentConfidence is high, medium or low.</summary>
public class Analysis
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Title { get; set; } = "";
    public string Intent { get; set; } = "";
    public string IntentConfidence { get; set; } = "";
    public string IntentRationale { get; set; } = "";
    public List<AnalysisStep> Steps { get; set; } = new();
}

public class AnalysisStep
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Detail { get; set; } = "";
    public List<string> Apps { get; set; } = new();
    public string Url { get; set; } = "";
    public string Confidence { get; set; } = "";
}
