// window.nuages: eq — the Web Audio graph (pre-gain, ten bands, cuts, auto compensation, limiter, analyser),
// the EQ visualizers and BPM detection. player.js hands its source over through audioGraph.connect.
(() => {
    const FREQS = [32, 64, 125, 250, 500, 1000, 2000, 4000, 8000, 16000];
    const RATIO = 20;
    // Settings land here first: applyEq may come before player.js has made an AudioContext.
    const st = { gains: Array(10).fill(0), preGainDb: 0, hpfFreq: 20, lpfFreq: 20000, limiterEnabled: false,
        limiterCeilingDb: -1, limiterRelease: 0.25, autoCompDb: 0 };
    const lin = db => Math.pow(10, db / 20);
    let live = null, dry = null;

    function build(ctx) {
        const n = { ctx, pre: ctx.createGain(), comp: ctx.createGain(), trim: ctx.createGain(),
            lim: ctx.createDynamicsCompressor(), analyser: ctx.createAnalyser(),
            hpf: ctx.createBiquadFilter(), lpf: ctx.createBiquadFilter() };
        n.bands = FREQS.map(f => {
            const b = ctx.createBiquadFilter();
            b.type = 'peaking'; b.frequency.value = f; b.Q.value = 1.4;
            return b;
        });
        n.hpf.type = 'highpass'; n.lpf.type = 'lowpass';
        n.hpf.Q.value = n.lpf.Q.value = -3.01; // Butterworth: no resonant bump at the cut
        n.lim.knee.value = 0; n.lim.attack.value = 0.001;
        n.analyser.fftSize = 4096;
        [n.pre, ...n.bands, n.hpf, n.lpf, n.comp, n.lim, n.trim, n.analyser].reduce((a, b) => a.connect(b));
        apply(n);
        return n;
    }

    function apply(n) {
        if (!n) return;
        n.pre.gain.value = lin(st.preGainDb);
        n.bands.forEach((b, i) => b.gain.value = st.gains[i] || 0);
        n.hpf.frequency.value = st.hpfFreq;
        n.lpf.frequency.value = Math.min(st.lpfFreq, n.ctx.sampleRate / 2);
        n.comp.gain.value = lin(st.autoCompDb);
        const on = st.limiterEnabled, c = st.limiterCeilingDb;
        n.lim.threshold.value = on ? c : 0;
        n.lim.ratio.value = on ? RATIO : 1;
        n.lim.release.value = st.limiterRelease;
        // The compressor adds its own make-up gain (spec: (1/gain at 0 dBFS)^0.6), which would lift the
        // output over the ceiling; trim takes it back off.
        n.trim.gain.value = on ? lin(0.6 * c * (1 - 1 / RATIO)) : 1;
    }
    const applyAll = () => { apply(live); apply(dry); };
    const set = (k, v) => { st[k] = v; applyAll(); };

    // ── Visualizer: spectrum and response curve, one rAF loop per canvas id ──
    const loops = {};
    const POINTS = 256;
    const fx = new Float32Array(POINTS).map((_, i) => 20 * Math.pow(1100, i / (POINTS - 1)));
    const mag = new Float32Array(POINTS), ph = new Float32Array(POINTS);
    let bins = null;

    function draw(c) {
        const w = c.clientWidth * devicePixelRatio | 0, h = c.clientHeight * devicePixelRatio | 0;
        if (!w || !h) return;
        if (c.width !== w || c.height !== h) { c.width = w; c.height = h; }
        const g = c.getContext('2d'), color = getComputedStyle(c).color;
        g.clearRect(0, 0, w, h);
        g.strokeStyle = g.fillStyle = color;
        const x = i => i / (POINTS - 1) * w;
        if (live) {
            const a = live.analyser, hz = live.ctx.sampleRate / a.fftSize;
            if (bins?.length !== a.frequencyBinCount) bins = new Uint8Array(a.frequencyBinCount);
            a.getByteFrequencyData(bins);
            g.globalAlpha = 0.25;
            g.beginPath(); g.moveTo(0, h);
            fx.forEach((f, i) => g.lineTo(x(i), h - bins[Math.min(bins.length - 1, Math.round(f / hz))] / 255 * h));
            g.lineTo(w, h); g.fill();
        }
        // The curve comes from the filters themselves, so it shows exactly what is applied.
        const n = live || (dry ||= build(new OfflineAudioContext(1, 128, 44100)));
        const db = new Float32Array(POINTS).fill(st.preGainDb + st.autoCompDb);
        for (const f of [...n.bands, n.hpf, n.lpf]) {
            f.getFrequencyResponse(fx, mag, ph);
            for (let i = 0; i < POINTS; i++) db[i] += 20 * Math.log10(mag[i] || 1e-6);
        }
        g.globalAlpha = 1; g.lineWidth = 2 * devicePixelRatio;
        g.beginPath();
        db.forEach((d, i) => g.lineTo(x(i), h / 2 - Math.max(-18, Math.min(18, d)) / 18 * (h / 2 - 2)));
        g.stroke();
    }

    // ── Tempo ──
    // Onsets: rises of log energy over 5 ms frames. Tempo: the lag whose multiples line up best in the
    // onset autocorrelation, weighted towards 120 BPM against half/double-tempo errors.
    function estimateBpm(pcm, rate) {
        const hop = Math.max(1, Math.round(rate / 200)), fps = rate / hop, n = Math.floor(pcm.length / hop);
        if (n < fps * 4) return null;
        const env = new Float32Array(n);
        let prev = 0, mean = 0;
        for (let i = 0; i < n; i++) {
            let e = 0;
            for (let j = i * hop, k = j + hop; j < k; j++) e += pcm[j] * pcm[j];
            const l = Math.log1p(1000 * e / hop);
            // Small rises are the frame grid beating against steady tones, not onsets.
            env[i] = Math.max(0, l - prev - 0.1); prev = l; mean += env[i];
        }
        mean /= n;
        const maxLag = Math.min(n - 1, Math.ceil(4 * fps) + 1), ac = new Float32Array(maxLag + 1);
        for (let i = 0; i < n; i++) env[i] -= mean;
        for (let L = 0; L <= maxLag; L++) {
            let s = 0;
            for (let i = 0; i + L < n; i++) s += env[i] * env[i + L];
            ac[L] = s;
        }
        if (!(ac[0] > 1e-6)) return null;
        const at = p => { const i = Math.floor(p), f = p - i; return i + 1 > maxLag ? 0 : (ac[i] * (1 - f) + ac[i + 1] * f) / ac[0]; };
        let best = 0, bestScore = 0, bestRaw = 0;
        for (let b = 60; b <= 200; b += 0.05) {
            const L = 60 * fps / b;
            const raw = (at(L) + at(2 * L) + at(3 * L) + at(4 * L)) / 4;
            const score = raw * Math.exp(-0.5 * Math.log2(b / 120) ** 2);
            if (score > bestScore) { bestScore = score; best = b; bestRaw = raw; }
        }
        // A periodicity faster than 16 Hz (two tones beating) is no tempo; the beat must stand well above it.
        let fast = 0;
        for (let L = 2; L <= 12; L++) fast = Math.max(fast, ac[L] / ac[0]);
        return bestRaw > Math.max(0.2, 2 * fast) ? Math.round(best) : null;
    }

    // globalThis is window in the page; node's test runner loads this file for estimateBpm.
    const nuages = globalThis.nuages = globalThis.nuages || {};
    nuages.audioGraph = {
        connect(ctx, source, dest) {
            if (live?.ctx !== ctx) { live = build(ctx); live.analyser.connect(dest); }
            source.connect(live.pre);
        },
        get analyser() { return live?.analyser ?? null; },
    };
    nuages.player = nuages.player || {};
    Object.assign(nuages.player, {
        applyEq(s) { Object.assign(st, s); applyAll(); },
        setEqBand(i, db) { st.gains[i] = db; applyAll(); },
        setPreGain: v => set('preGainDb', v),
        setHpf: v => set('hpfFreq', v),
        setLpf: v => set('lpfFreq', v),
        setLimiterEnabled: v => set('limiterEnabled', v),
        setLimiterCeiling: v => set('limiterCeilingDb', v),
        setLimiterRelease: v => set('limiterRelease', v),
        setAutoGainComp: v => set('autoCompDb', v),
        // The player bar calls this before the render that adds its canvas, so the loop waits for it.
        openEq(id) {
            if (loops[id]) return;
            const tick = () => {
                if (!loops[id]) return;
                const c = document.getElementById(id);
                if (c) draw(c);
                requestAnimationFrame(tick);
            };
            loops[id] = true;
            requestAnimationFrame(tick);
        },
        closeEq(id) { delete loops[id]; },
        // Records the next 8 s after the analyser; a paused track records silence and gives null.
        detectBpm() {
            const ctx = live?.ctx, a = live?.analyser;
            if (!ctx || ctx.state !== 'running') return null;
            return new Promise(done => {
                const sp = ctx.createScriptProcessor(4096, 1, 1), need = ctx.sampleRate * 8, buf = new Float32Array(need);
                let got = 0;
                const finish = r => { sp.onaudioprocess = null; sp.disconnect(); a.disconnect(sp); clearTimeout(t); done(r); };
                const t = setTimeout(() => finish(null), 12000);
                sp.onaudioprocess = e => {
                    const d = e.inputBuffer.getChannelData(0);
                    buf.set(d.subarray(0, need - got), got);
                    got = Math.min(need, got + d.length);
                    if (got === need) finish(estimateBpm(buf, ctx.sampleRate));
                };
                a.connect(sp);
                sp.connect(ctx.destination);
            });
        },
        async detectBpmOffline(b64) {
            try {
                const bin = atob(b64), bytes = new Uint8Array(bin.length);
                for (let i = 0; i < bin.length; i++) bytes[i] = bin.charCodeAt(i);
                const buf = await new OfflineAudioContext(1, 1, 44100).decodeAudioData(bytes.buffer);
                return estimateBpm(buf.getChannelData(0), buf.sampleRate);
            } catch { return null; }
        },
    });
    if (typeof module !== 'undefined') module.exports = { estimateBpm };
})();
