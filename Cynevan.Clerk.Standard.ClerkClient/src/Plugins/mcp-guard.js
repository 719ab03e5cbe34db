/*
 * MCP guard: a plugin for the local agent server. ConfigService.EnsureMcpGuardPlugin copies it to
 * <root>/config/opencode/plugins/, and ConfigService.WriteMcpGuardConfig writes
 * <root>/data/mcp-guard.json beside it:
 *   { "servers": [{ "name", "prefix", "displayName" }], "grants": { "<workspace>": ["<name>", ...] } }
 * A tool whose name starts with a server's prefix belongs to that external MCP server; it may run
 * only in a workspace whose grant list names the server, and is refused everywhere else.
 * The server calls every export as a plugin, so the module exports only McpGuard.
 */
import { readFileSync } from "node:fs";
import path from "node:path";
import { fileURLToPath } from "node:url";

const guardFile = path.resolve(path.dirname(fileURLToPath(import.meta.url)), "..", "..", "..", "data", "mcp-guard.json");

/** Reads the guard file on every check, so grant changes apply without a server restart. */
function readGuard() {
    try {
        const g = JSON.parse(readFileSync(guardFile, "utf8"));
        return { servers: Array.isArray(g.servers) ? g.servers : [], grants: g.grants || {} };
    } catch {
        return { servers: [], grants: {} };
    }
}

/** Same form as ConfigService.NormalizeWorkspacePath, compared without case. */
function normDir(p) {
    return path.resolve(String(p || "").trim().replace(/^"|"$/g, "")).replace(/[\\/]+$/, "").toLowerCase();
}

/** Returns null when the tool may run in the directory, else the reason it may not. */
function checkTool(tool, directory, guard = readGuard()) {
    const server = guard.servers.find((s) => s && s.prefix && String(tool).startsWith(s.prefix));
    if (!server) return null;
    const dir = normDir(directory);
    for (const [ws, names] of Object.entries(guard.grants)) {
        if (normDir(ws) === dir && Array.isArray(names) && names.includes(server.name)) return null;
    }
    return `外部 MCP「${server.displayName || server.name}」未在此工作区授权（${directory}），请在设置的「外部 MCP 授权」中启用。`;
}

export const McpGuard = async ({ directory }) => ({
    "tool.execute.before": async (input) => {
        const reason = checkTool(input.tool, directory);
        if (reason) throw new Error(reason);
    },
});
