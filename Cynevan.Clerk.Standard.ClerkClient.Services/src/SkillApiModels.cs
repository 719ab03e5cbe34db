/*
 * The records that SkillApiService reads from the skill endpoints: personal cloud skills, the
 * market catalog and its packages, the policy-assigned skills, the skill master's recommendations
 * and drafts, market submissions, and the user's synced skills with their change feed. They bind
 * to the server's camelCase JSON; fields the server leaves out keep their defaults.
 */
using System;
using System.Collections.Generic;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

/// <summary>A skill package in the user's personal cloud list (/api/skill/list).</summary>
public class CloudSkillInfo
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string Slug { get; set; } = "";
    public string Description { get; set; } = "";
    public string Version { get; set; } = "";
}

/// <summary>One page of the market search, with the total number of matches.</summary>
public class MarketSearchResult
{
    public List<MarketSkillItem> Items { get; set; } = new();
    public int TotalCount { get; set; }
}

/// <summary>A market catalog entry; Id is the market skill id the download endpoints take.</summary>
public class MarketSkillItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string SourceSlug { get; set; } = "";
    public string Description { get; set; } = "";
    public string Category { get; set; } = "";
    public string Version { get; set; } = "";
}

/// <summary>The file list inside a market skill's package.</summary>
public class MarketSkillPackageDetail
{
    public List<string> Files { get; set; } = new();
}

/// <summary>What the market detail panel shows: the catalog entry and its package files.</summary>
public class MarketSkillDetail
{
    public MarketSkillItem? Info { get; set; }
    public List<string> Files { get; set; } = new();
}

/// <summary>A skill the user submitted to the market; Status 0 is rejected, 1 in review.</summary>
public class MySkillSubmissionItem
{
    public string SkillId { get; set; } = "";
    public string Name { get; set; } = "";
    public int Status { get; set; }
}

/// <summary>A skill the administrator's policy assigns; Mode 1 means enforced.</summary>
public class PolicySkillItem
{
    public string SkillId { get; set; } = "";
    public string Name { get; set; } = "";
    public int Mode { get; set; }
    public string Category { get; set; } = "";
    public string Version { get; set; } = "";
}

/// <summary>The skill master's latest recommendation; Status "New" until viewed or acted on.</summary>
public class SkillRecommendation
{
    public string Id { get; set; } = "";
    public string Date { get; set; } = "";
    public string Status { get; set; } = "";
    public string Text { get; set; } = "";
    public List<SkillRecommendationItem> Items { get; set; } = new();
}

/// <summary>One recommended skill: a market SkillId to install, or Kind "local-skill".</summary>
public class SkillRecommendationItem
{
    public string SkillId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Reason { get; set; } = "";
}

/// <summary>A local skill draft in the list; Status "New" until viewed or acted on.</summary>
public class SkillDraftListItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Reason { get; set; } = "";
    public string Date { get; set; } = "";
    public DateTime? GeneratedAt { get; set; }
    public string Status { get; set; } = "";
}

/// <summary>A draft with its SKILL.md text.</summary>
public class SkillDraftDetail : SkillDraftListItem
{
    public string SkillMd { get; set; } = "";
}

/// <summary>The answer to a market submission; Conflict names an existing skill of the same name.</summary>
public class SkillSubmitResult
{
    public string SkillId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public bool Conflict { get; set; }
    public bool Overwritten { get; set; }
}

/// <summary>
/// A skill in the user's synced skill cloud. Origin 0 is a market install, any other value the
/// user's own; a deleted entry stays as a tombstone with DeletedAt.
/// </summary>
public class UserSkillItem
{
    public string Id { get; set; } = "";
    public string Slug { get; set; } = "";
    public string Name { get; set; } = "";
    public int Origin { get; set; }
    public string? SourceSkillId { get; set; }
    public string? SourceSlug { get; set; }
    public string Hash { get; set; } = "";
    public bool HasPackage { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAt { get; set; }
    public DateTime? LastSyncedAt { get; set; }
    public DateTime? ContentModifiedAt { get; set; }
}

/// <summary>One entry of the skill change feed, numbered by Seq; Op is "upsert" or "delete".</summary>
public class UserSkillChangeItem
{
    public long Seq { get; set; }
    public string Op { get; set; } = "";
    public string UserSkillId { get; set; } = "";
    public string Slug { get; set; } = "";
    public string Name { get; set; } = "";
    public int Origin { get; set; }
    public string? SourceSkillId { get; set; }
    public string? SourceSlug { get; set; }
    public string Hash { get; set; } = "";
    public DateTime? ContentModifiedAt { get; set; }
}
