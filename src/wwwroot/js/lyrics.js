// window.nuages: lyrics
// Highlights the synced line at the player's time. Elements are looked up by id on every update,
// because the page re-creates them (plain/synced toggle) without a new init.
(function () {
    const n = window.nuages = window.nuages || {};
    let lines = null, offset = 0.55, active = -1;

    function highlight(t) {
        if (!lines) return;
        const time = t + offset;
        let idx = -1;
        for (let i = 0; i < lines.length && lines[i].time <= time; i++) idx = i;
        const el = idx >= 0 ? document.getElementById(lines[idx].id) : null;
        if (idx === active && (!el || el.classList.contains('lyric-line--active'))) return;
        document.querySelectorAll('.lyric-line--active').forEach(e => e.classList.remove('lyric-line--active'));
        active = idx;
        if (el) {
            el.classList.add('lyric-line--active');
            el.scrollIntoView({ block: 'center', behavior: 'smooth' });
        }
    }

    n.lyrics = {
        init(l) { lines = (l || []).slice().sort((a, b) => a.time - b.time); active = -1; },
        setOffset(o, position) { offset = +o || 0; active = -1; highlight(+position || 0); },
        setTime(t) { highlight(+t || 0); },
        dispose() { lines = null; active = -1; },
    };
})();
