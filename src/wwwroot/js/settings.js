// window.nuages.theme (colours, custom CSS, bass-reactive animation) and window.nuages.debugLog
// (console capture for /debug).
(() => {
    const N = window.nuages = window.nuages || {};
    const root = document.documentElement;

    // ── Debug log: the scripts' console lines become Web entries, the page's errors Browser ones ──
    let ref = null, busy = false;
    const pending = [];
    const text = a => a.map(x => x instanceof Error ? (x.stack || x.message)
        : typeof x === 'object' ? (() => { try { return JSON.stringify(x); } catch { return String(x); } })()
        : String(x)).join(' ');
    function send(msg, level, browser) {
        if (!ref) { if (pending.length < 500) pending.push([msg, level, browser]); return; }
        // A failing call must not log about itself (console.error would come back here).
        if (busy) return;
        busy = true;
        try { ref.invokeMethodAsync('LogFromJs', msg, level, browser).catch(() => { }); } catch { }
        busy = false;
    }
    for (const [fn, level, browser] of [['log', 'Verbose', false], ['info', 'Verbose', false],
                                        ['warn', 'Warning', false], ['error', 'Error', true]]) {
        const orig = console[fn].bind(console);
        console[fn] = (...a) => { orig(...a); send(text(a), level, browser); };
    }
    window.addEventListener('error', e => send(`${e.message} (${e.filename}:${e.lineno})`, 'Error', true));
    window.addEventListener('unhandledrejection', e => send('Unhandled rejection: ' + text([e.reason]), 'Error', true));
    N.debugLog = {
        init(r) {
            ref = r;
            for (const p of pending.splice(0)) send(...p);
        }
    };

    // ── Theme ──
    let cfg = null, timer = 0, buf = null, cent = 0.5;

    // #rrggbb shifted by dh degrees of hue and dl of lightness (0..1).
    function shift(hex, dh, dl) {
        const v = parseInt(hex.slice(1), 16), r = (v >> 16 & 255) / 255, g = (v >> 8 & 255) / 255, b = (v & 255) / 255;
        const mx = Math.max(r, g, b), mn = Math.min(r, g, b), d = mx - mn, l = (mx + mn) / 2;
        const s = d ? d / (1 - Math.abs(2 * l - 1)) : 0;
        const h = !d ? 0 : mx === r ? 60 * (((g - b) / d) % 6) : mx === g ? 60 * ((b - r) / d + 2) : 60 * ((r - g) / d + 4);
        return `hsl(${((h + dh) % 360 + 360) % 360}deg ${s * 100}% ${Math.min(1, l + dl) * 100}%)`;
    }

    function paint(dh, dl) {
        for (const k of ['sidebarTop', 'sidebarBottom', 'bgTop', 'bgBottom'])
            root.style.setProperty('--' + k.replace(/[A-Z]/g, c => '-' + c.toLowerCase()),
                cfg.bass ? shift(cfg[k], dh, dl) : cfg[k]);
    }

    // One frame: bass energy (below 250 Hz) lifts the lightness; the centroid of that band, on a
    // log scale from 20 to 250 Hz and smoothed, swings the hue around the chosen offset.
    function tick() {
        const a = N.audioGraph?.analyser;
        let dh = cfg.hueOffset, dl = 0;
        if (a) {
            const n = a.frequencyBinCount;
            if (!buf || buf.length !== n) buf = new Uint8Array(n);
            a.getByteFrequencyData(buf);
            const hz = a.context.sampleRate / 2 / n, top = Math.max(2, Math.ceil(250 / hz));
            let sum = 0, w = 0;
            for (let i = 1; i < top; i++) { sum += buf[i]; w += buf[i] * i * hz; }
            const bass = sum / ((top - 1) * 255);
            dl = bass * bass * cfg.intensity * 0.2;
            if (cfg.hueMod && sum > 0) {
                const c = Math.min(1, Math.max(0, Math.log2(w / sum / 20) / Math.log2(12.5)));
                cent = cent * cfg.smoothing + c * (1 - cfg.smoothing);
            }
            if (cfg.hueMod) dh += (cent - 0.5) * 120 * cfg.range;
        }
        paint(dh, dl);
    }

    N.theme = {
        apply(c) {
            cfg = c;
            let st = document.getElementById('nuages-custom-css');
            if (c.css) {
                if (!st) { st = document.createElement('style'); st.id = 'nuages-custom-css'; document.head.appendChild(st); }
                st.textContent = c.css;
            } else st?.remove();
            clearInterval(timer);
            timer = 0;
            paint(c.hueOffset, 0);
            if (c.bass) timer = setInterval(tick, 1000 / c.fps);
        }
    };
})();
