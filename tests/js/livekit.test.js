// The interop script (Zalbero.UI/wwwroot/js/livekit.js) as CallService drives it, each "tab" a
// page of its own with the LiveKit stand-in as its LivekitClient; the tabs share a room through
// BroadcastChannel, as the tabs of one browser do.
const test = require('node:test');
const assert = require('node:assert');
const fs = require('node:fs');
const path = require('node:path');
const vm = require('node:vm');

const root = path.join(__dirname, '..', '..');
const scripts = ['stubs/livekit/livekit-client.umd.js', 'Zalbero.UI/wwwroot/js/livekit.js']
    .map(file => fs.readFileSync(path.join(root, file), 'utf8'));

function openTab() {
    const audio = [];
    const calls = [];
    const page = {
        BroadcastChannel, atob, setTimeout,
        addEventListener() { },
        removeEventListener() { },
        document: {
            body: { appendChild: element => audio.push(element) },
            createElement: () => ({ classList: { add() { } }, muted: false, remove() { } }),
            querySelectorAll: () => audio
        }
    };
    page.window = page;
    vm.createContext(page);
    scripts.forEach(script => vm.runInContext(script, page));
    page.livekit.setDotNetHelper({ invokeMethodAsync: (name, ...args) => calls.push([name, ...args]) });
    return { livekit: page.livekit, calls, audio };
}

const token = (identity, room) => ['e30', btoa(JSON.stringify({ sub: identity, name: identity, video: { room } })), 'sig'].join('.');
const settle = () => new Promise(resolve => setTimeout(resolve, 50));
const plain = value => JSON.parse(JSON.stringify(value));

test('a second tab joins, mutes, unmutes and leaves as room events of the first', async () => {
    const ann = openTab();
    const ben = openTab();
    assert.deepStrictEqual(plain(await ann.livekit.connect('ws://x', token('ann', 'r1'), 'r1')),
        { success: true, participants: [{ identity: 'ann', name: 'ann', isMuted: false }] });

    const joined = plain(await ben.livekit.connect('ws://x', token('ben', 'r1'), 'r1'));
    assert.deepStrictEqual(joined.participants.map(p => p.identity), ['ben', 'ann']);
    assert.strictEqual(await ben.livekit.toggleMute(), true);
    assert.strictEqual(await ben.livekit.toggleMute(), false);
    await ben.livekit.disconnect();
    await settle();

    assert.deepStrictEqual(ann.calls.map(call => call.slice(0, 2)), [
        ['OnParticipantConnected', 'ben'],
        ['OnParticipantUnmuted', 'ben'],
        ['OnParticipantMuted', 'ben'],
        ['OnParticipantUnmuted', 'ben'],
        ['OnParticipantDisconnected', 'ben']
    ]);
    assert.deepStrictEqual(ben.calls.slice(-1), [['OnRoomDisconnected']]);
    await ann.livekit.disconnect();
});

test('deafen silences remote audio until the next call, and video and sharing report their state', async () => {
    const ann = openTab();
    const ben = openTab();
    await ann.livekit.connect('ws://x', token('ann', 'r2'), 'r2');
    await ben.livekit.connect('ws://x', token('ben', 'r2'), 'r2');
    await settle();

    ann.livekit.toggleDeafen();
    assert.deepStrictEqual(ann.audio.map(element => element.muted), [true]);
    ann.livekit.toggleDeafen();
    assert.deepStrictEqual(ann.audio.map(element => element.muted), [false]);
    assert.strictEqual(await ann.livekit.toggleVideo(), true);
    assert.strictEqual(await ann.livekit.startScreenShare(), true);
    assert.strictEqual(await ann.livekit.stopScreenShare(), true);
    await ann.livekit.disconnect();
    await ben.livekit.disconnect();
});

test('a failed connect reports the error instead of throwing', async () => {
    const ann = openTab();

    const result = plain(await ann.livekit.connect('ws://x', 'not-a-token', 'r3'));

    assert.strictEqual(result.success, false);
    assert.ok(result.error.length > 0);
});
