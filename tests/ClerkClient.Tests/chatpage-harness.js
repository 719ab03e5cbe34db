/*
 * Runs the script of Views/ChatPage.html under Node with a small stand-in DOM and a recording
 * stand-in for the clerkHost host object, then drives it the way the C# side does: a state push,
 * a history load, a streamed reply, a permission card and the settings panel.
 * Usage: node chatpage-harness.js <ChatPage.html>. Prints one JSON report of what was rendered
 * and which host methods were called.
 */
'use strict';
const fs = require('fs');
const vm = require('vm');

const html = fs.readFileSync(process.argv[2], 'utf8');
const script = html.match(/<script>([\s\S]*?)<\/script>/)[1];

class El {
    constructor(tag) {
        this.tagName = String(tag).toUpperCase();
        this.children = []; this.parentNode = null; this._text = '';
        this.style = {}; this.dataset = {}; this.attrs = {}; this.listeners = {};
        this.className = ''; this._value = ''; this.checked = false; this.scrollTop = 0; this.scrollHeight = 0;
    }
    /** A select's value is its selected option's, as in a browser. */
    get value() {
        if (this.tagName !== 'SELECT' || this._value) return this._value;
        const o = this.children.find((c) => c.selected) || this.children[0];
        return o ? o.value : '';
    }
    set value(v) { this._value = v; }
    get firstChild() { return this.children[0] || null; }
    get lastChild() { return this.children[this.children.length - 1] || null; }
    get classList() {
        const el = this, list = () => el.className.split(/\s+/).filter(Boolean);
        return {
            contains: (c) => list().includes(c),
            add: (c) => { if (!list().includes(c)) el.className = list().concat(c).join(' '); },
            remove: (c) => { el.className = list().filter((x) => x !== c).join(' '); },
            toggle: (c, on) => { if (on === undefined) on = !list().includes(c); on ? el.classList.add(c) : el.classList.remove(c); return on; },
        };
    }
    appendChild(c) { if (c.parentNode) c.parentNode.removeChild(c); c.parentNode = this; this.children.push(c); return c; }
    insertBefore(c, ref) {
        if (c.parentNode) c.parentNode.removeChild(c);
        const i = this.children.indexOf(ref);
        c.parentNode = this; this.children.splice(i < 0 ? this.children.length : i, 0, c); return c;
    }
    removeChild(c) { const i = this.children.indexOf(c); if (i >= 0) this.children.splice(i, 1); c.parentNode = null; return c; }
    remove() { if (this.parentNode) this.parentNode.removeChild(this); }
    get textContent() { return this._text + this.children.map((c) => c.textContent).join(''); }
    set textContent(v) { this.children.forEach((c) => { c.parentNode = null; }); this.children = []; this._text = String(v); }
    addEventListener(ev, fn) { (this.listeners[ev] = this.listeners[ev] || []).push(fn); }
    dispatch(ev, e = {}) {
        e.preventDefault = e.preventDefault || (() => {});
        if (typeof this['on' + ev] === 'function') this['on' + ev](e);
        (this.listeners[ev] || []).forEach((f) => f(e));
    }
    click() { this.dispatch('click'); }
    focus() {} blur() {} scrollIntoView() {}
    setAttribute(k, v) { this.attrs[k] = String(v); } getAttribute(k) { return this.attrs[k]; }
    getElementsByTagName(t) { return this.all().filter((e) => e.tagName === t.toUpperCase()); }
    all() { return this.children.reduce((a, c) => a.concat(c, c.all()), []); }
    getContext() { return { drawImage() {} }; }
    getBoundingClientRect() { return { left: 0, top: 0, width: 1, height: 1 }; }
}

const body = new El('body');
// The static markup: every element with an id, as a child of body.
for (const m of html.matchAll(/<(\w+)[^>]*\sid="([^"]+)"[^>]*>([^<]*)/g)) {
    const el = new El(m[1]); el.id = m[2]; el._text = m[3];
    const cls = /class="([^"]*)"/.exec(m[0]); if (cls) el.className = cls[1];
    body.appendChild(el);
}
const document = {
    body, readyState: 'complete', listeners: {},
    createElement: (t) => new El(t),
    getElementById: (id) => [body].concat(body.all()).find((e) => e.id === id) || null,
    addEventListener(ev, fn) { (this.listeners[ev] = this.listeners[ev] || []).push(fn); },
};

const calls = [];
const answers = {
    SettingsGet: JSON.stringify({
        models: [{ id: 'm1', name: '模型一' }], selectedModel: 'm1', workspace: '/work/a', theme: 'light', fontSize: 'medium', zoom: 100,
        autoUpgrade: true, memory: '', clientVersion: '1.0.0', serverVersion: '2.0.0', dataSize: '1 MB', logsSize: '1 KB',
        logs: [{ name: 'client.log', sizeText: '1 KB' }], whitelist: [], storageItems: [{ key: 'temp', label: '临时文件', sizeText: '1 KB', canClear: true }],
        mcpServers: ['文档'], mcpGrants: { '/work/a': ['文档'] }, taskWorkspaces: [{ name: 'a', path: '/work/a', isCurrent: true, isTaskWorkspace: false }],
        builtinPrompts: ['clerk-task-mcp.md'], builtinPromptText: '提示词',
    }),
    SettingsSave: JSON.stringify({ success: true, message: '已保存' }),
};
const clerkHost = new Proxy({}, {
    get: (_, name) => (...args) => { calls.push([name].concat(args)); return Promise.resolve(answers[name] === undefined ? '' : answers[name]); },
});
const posted = [];
const sandbox = {
    document, console, JSON, Promise, Math, Date, String, Array, Object, RegExp, parseInt,
    setTimeout: (f, ms) => setTimeout(f, Math.min(ms, 1)),
    confirm: () => true, prompt: () => null,
    chrome: { webview: { hostObjects: { clerkHost }, postMessage: (m) => posted.push(m), addEventListener() {} } },
};
sandbox.window = sandbox;
vm.createContext(sandbox);
vm.runInContext(script, sandbox);

const $ = (id) => document.getElementById(id);
const button = (root, label) => root.all().find((e) => e.tagName === 'BUTTON' && e.textContent === label);
const tick = () => new Promise((r) => setTimeout(r, 5));

(async () => {
    const report = {};
    report.readyCalls = calls.filter((c) => c[0] === 'ReportReady').length;

    const c = sandbox.clerk;
    c.setState({
        profile: '张三', workspace: '/work/a', workspaces: ['/work/a'], wsStatus: {}, gitRepos: [],
        sessions: [{ id: 's1', title: '周报整理', active: true, preview: '上次的内容' }],
        models: [{ id: 'm1', name: '模型一' }], selectedModel: 'm1', agentMode: 'build', processing: false,
        pendingQuestions: [], conn: { server: true, cloud: true, network: true }, suggestions: [], confirmSkip: {},
    });
    $('sessions').all().find((e) => e.onclick && e.textContent.includes('周报整理')).click();
    c.beginHistoryLoad('t1', 's1');
    c.appendHistory('t1', [
        { u: 1, text: '整理本周周报', ts: 1, id: 'msg1' },
        { u: 0, parts: [{ type: 'text', text: '这是历史回复', pid: 'p1' }, { type: 'tool', name: 'bash', callId: 'c1', title: 'ls', input: 'ls', output: 'report.md', truncated: false, status: 'completed', start: 1, end: 2 }], ts: 2, ids: ['a1'], dur: 1000, start: 1, model: 'm1' },
    ]);
    c.endHistoryLoad('t1');
    report.sessions = $('sessions').textContent;
    report.history = $('msgs').textContent;

    sandbox.addMsg('user', '写一句诗');
    sandbox.startAssistant();
    sandbox.appendReasoning('先想一想', 'r1');
    sandbox.appendDelta('床前', 'p2');
    sandbox.appendDelta('明月光', 'p2');
    sandbox.updateTool('c2', 'read', '读文件', '{}', '第一段', 'running', false, 1, 0);
    sandbox.updateToolDelta('c2', 'read', '读文件', '{}', '第二段', 'completed', false, 1, 5);
    sandbox.flushDelta();
    sandbox.finishAssistant(2000);
    report.stream = $('msgs').textContent;

    c.showPermission('perm1', 'edit', '/work/a/report.md');
    report.card = $('cards').textContent;
    button($('cards'), '允许一次').click();
    c.resolveAskCard('perm1', 'once', null, '已允许');
    report.cardResolved = $('cards').textContent;

    button(body, '设置').click();
    await c.openSettingsPanel();
    await tick();
    report.panelTitle = $('ptitle').textContent;
    report.panel = $('pbody').textContent;
    button($('pbody'), '保存').click();
    await tick();
    report.status = ($('setstatus') || { textContent: '' }).textContent;

    report.calls = calls.map((x) => x.join('|'));
    console.log(JSON.stringify(report));
})().catch((e) => { console.error(e && e.stack || e); process.exit(1); });
