/*
 * Runs the script of Views/ChatPage.html under Node with a small stand-in DOM and a recording
 * stand-in for the clerkHost host object, then drives it the way the C# side does: a state push,
 * a history load, a streamed reply, a permission card and the settings panel, then the controls
 * whose answers come back from the host: folder and file pickers, shares, skill upload, the guide,
 * the machine list and question cards, local and remote.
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
    get: (_, name) => (...args) => {
        calls.push([name].concat(args));
        const a = answers[name];   // a string, or a function of the arguments
        return Promise.resolve(a === undefined ? '' : typeof a === 'function' ? a(...args) : a);
    },
});
const posted = [];
const sandbox = {
    document, console, JSON, Promise, Math, Date, String, Array, Object, RegExp, parseInt,
    setTimeout: () => 0,   // the page's timers only take toasts and closed cards away: kept, to be read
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

    // PickDirectory answers a JSON string, "" when cancelled.
    answers.PickDirectory = JSON.stringify('C:\\work\\b');
    button($('pbody'), '选择目录').click();
    await tick();
    button($('pbody'), '添加').click();
    await tick();
    answers.GetSessionShares = JSON.stringify([{ id: 'sh1', title: '共享会话', fromName: '李四' }]);
    $('b-shares').click();
    await tick();
    report.shares = $('pbody').textContent;
    answers.PickDirectory = JSON.stringify('');
    button($('pbody'), '接受').click();
    await tick();

    answers.ListLocalSkills = JSON.stringify([{ slug: 'weekly', name: '周报' }]);
    answers.PickReferenceFiles = '[]';
    await c.openSkillPanel('local');
    button($('pbody'), '添加参考文件').click();
    await tick();
    answers.PickReferenceFiles = JSON.stringify(['C:\\ref\\a.md']);
    button($('pbody'), '添加参考文件').click();
    await tick();
    report.input = $('input').value;
    answers.GetMarketCategories = JSON.stringify(['办公', '开发']);
    answers.UploadSkill = (slug, cat, overwrite) => JSON.stringify(overwrite ? { success: true, message: '已覆盖' } : { success: false, message: '已存在，覆盖？', conflict: true, conflictName: '周报' });
    button($('pbody'), '上传').click();
    await tick();
    button($('pbody'), '开发').click();
    await tick();
    report.toasts = $('toasts').textContent;

    answers.GetGuideDoc = JSON.stringify({ version: '3', content: '# 指南正文', source: 'cloud', error: null });
    await c.openGuideFull();
    await tick();
    report.guide = $('pbody').textContent;

    answers.ListMachines = JSON.stringify([{ id: 'w1', machineName: '机器乙', online: true, allowRemoteDesktop: false, remoteBusy: true, remoteBusyRole: 'host', workspaces: [] }]);
    $('b-remote').click();
    await tick();
    report.machines = $('pbody').textContent;
    button($('pbody'), '远程控制').click();
    c.setState(Object.assign({}, sandbox.S, { popout: true }));
    $('b-remote').click();
    await tick();
    report.popoutMachines = $('pbody').textContent;

    const q = [{ question: '继续吗？', options: ['是', '否'] }];
    c.showQuestion('q1', q);
    const yes = $('cards').all().find((e) => e.type === 'radio');
    yes.checked = true; yes.dispatch('change');
    button($('cards'), '提交').click();
    c.showQuestion('q2', q);
    button($('cards').lastChild, '忽略').click();
    report.questionCards = $('cards').children.map((e) => e.className + ':' + e.textContent);

    c.remoteEnter({ machine: '机器乙', workerId: 'w1', allowRemoteDesktop: false });
    c.remoteEvent({ type: 'permission.asked', payload: { id: 'rp1', permission: 'edit', patterns: ['/x'] } });
    button($('cards'), '允许一次').click();
    c.remoteEvent({ type: 'permission.asked', payload: { id: 'rp2', permission: 'bash', patterns: ['ls'] } });
    c.remoteEvent({ type: 'permission.resolved', payload: { permissionID: 'rp2', reply: 'always', autoApproved: true } });
    report.remoteCards = $('cards').children.map((e) => e.className);

    report.calls = calls.map((x) => x.join('|'));
    console.log(JSON.stringify(report));
})().catch((e) => { console.error(e && e.stack || e); process.exit(1); });
