/*
 * Plain data records for locally installed skills: a per-skill summary with market linkage and
 * version flags, a single file entry, and a detail view that bundles metadata with its files. They
 * hold no logic. Defaults keep every string non-null, with Origin starting as "self".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Cynevan.Clerk.Standard.ClerkClient.Services
{
    /// <summary>
    /// The Version, LocalVersion and MarketVersion strings are independent, and the boolean flags
    /// are stored as assigned rather than computed from them.
    /// </summary>
    public class LocalSkillInfo
    {
        public string Slug { get; set; } = "";
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string Path { get; set; } = "";
        public bool HasSkillMd { get; set; }

        /// <summary>修改来源</summary>
        public string Origin { get; set; } = "self";
        /// <summary>市场状态</summary>
        public string MarketStatus { get; set; } = "";
        /// <summary>当前生效的市场 Skill ID</summary>
        public string SourceSkillId { get; set; } = "";
        public string MarketCategory { get; set; } = "";
        public bool HasMarketEntry { get; set; }
        /// <summary>商店版本号</summary>
        public string MarketVersion { get; set; } = "";
        /// <summary>当前版本号</summary>
        public string Version { get; set; } = "";
        /// <summary>本地版本号</summary>
        public string LocalVersion { get; set; } = "";
        /// <summary>是否有本地新版本</summary>
        public bool HasLocalUpdate { get; set; }
        /// <summary>允许发布到商店</summary>
        public bool CanPublish { get; set; }
        /// <summary>纯本地技能</summary>
        public bool IsLocalOnly { get; set; }
        /// <summary>远程托管技能</summary>
        public bool IsManaged { get; set; }
        /// <summary>来自企业策略的技能</summary>
        public bool IsPolicyEnforced { get; set; }
        /// <summary>相对商店版本发生过变更</summary>
        public bool IsModified { get; set; }
    }

    /// <summary>
    /// Content is a string for both text and binary files, and IsBinary is the only marker telling
    /// them apart.
    /// </summary>
    public class LocalSkillFile
    {
        public string Name { get; set; } = "";
        public string Content { get; set; } = "";
        public bool IsBinary { get; set; }
    }

    public class LocalSkillDetail
    {
        public string Slug { get; set; } = "";
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string Version { get; set; } = "";
        public string Origin { get; set; } = "self";
        public string MarketStatus { get; set; } = "";
        public string MarketCategory { get; set; } = "";
        /// <summary>
        /// Nullable here, unlike the empty-string default in LocalSkillInfo, so callers must handle
        /// null.
        /// </summary>
        public string? SourceSkillId { get; set; }
        /// <summary>
        /// Starts as an empty list, so Files is non-null unless it is explicitly set to null.
        /// </summary>
        public List<LocalSkillFile> Files { get; set; } = new();
    }

}
