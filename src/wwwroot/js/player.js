// window.nuages: player — one <audio> element feeding the web audio graph (eq.js hooks into it),
// the progress bar DOM, and the callbacks to the PlayerBar component.
(() => {
    const n = window.nuages = window.nuages || {};
    let audio, ref, ctx, blobUrl, loadId = 0, dragging = false, volume = 0.8, background = true, hiddenPause = false;
    let stallTimer, lagged = false, lastLag = 0, lastSlow = 0, triedHls = false, imgObserver;

    const call = (m, ...a) => ref?.invokeMethodAsync(m, ...a).catch(() => { });
    const fin = v => Number.isFinite(v) ? v : 0;
    const $ = id => document.getElementById(id);
    const fmt = s => {
        s = Math.floor(fin(s));
        const h = Math.floor(s / 3600), m = Math.floor(s / 60) % 60, ss = String(s % 60).padStart(2, '0');
        return h > 0 ? `${h}:${String(m).padStart(2, '0')}:${ss}` : `${m}:${ss}`;
    };
    const isHls = u => u.includes('.m3u8') || u.includes('/playlist');

    function paint(pos, dur) {
        if (dragging) return;
        const slider = $('pb-slider'), halo = $('pb-buffer-halo');
        const pct = dur > 0 ? Math.min(100, pos / dur * 100).toFixed(1) : '0.0';
        if (slider) {
            slider.max = Math.max(Math.floor(dur), 1);
            slider.value = Math.floor(pos);
            slider.style.setProperty('--track-bg', `linear-gradient(to right, #ff5500 0%, #ff5500 ${pct}%, #2a2a2a ${pct}%, #2a2a2a 100%)`);
        }
        if ($('pb-time-cur')) $('pb-time-cur').textContent = fmt(pos);
        if ($('pb-time-dur') && dur > 0) $('pb-time-dur').textContent = fmt(dur);
        if (halo && audio) {
            const b = audio.buffered, end = b.length ? b.end(b.length - 1) : 0;
            halo.style.width = (dur > 0 ? Math.min(100, end / dur * 100) : 0) + '%';
        }
    }

    // Created on the first play: an AudioContext needs a user gesture, and a media element can be
    // wired into a graph only once.
    function graph() {
        if (ctx) return ctx.resume().catch(() => { });
        try {
            ctx = new (window.AudioContext || window.webkitAudioContext)();
            const source = ctx.createMediaElementSource(audio);
            if (n.audioGraph?.connect) n.audioGraph.connect(ctx, source, ctx.destination);
            else source.connect(ctx.destination);
        } catch (e) { console.warn('player: no audio graph', e); }
    }

    function release() {
        if (blobUrl) URL.revokeObjectURL(blobUrl);
        blobUrl = null;
    }

    function start(url) {
        if (blobUrl && blobUrl !== url) release();
        if (url.startsWith('blob:')) blobUrl = url;
        audio.src = url;
        audio.volume = volume;
        graph();
        audio.play().catch(() => { });
    }

    // WebKitGTK has no dependable HLS, so the playlist's segments are fetched and played as one file.
    async function playHls(url, id) {
        const get = async u => { const r = await fetch(u); if (!r.ok) throw new Error(`HTTP ${r.status}`); return r; };
        let base = url, text = await (await get(url)).text();
        if (!text.startsWith('#EXTM3U')) throw new Error('not a playlist');
        const uris = t => t.split('\n').map(l => l.trim()).filter(l => l && !l.startsWith('#'));
        if (text.includes('#EXT-X-STREAM-INF')) {
            base = new URL(uris(text)[0], url).href;
            text = await (await get(base)).text();
        }
        const init = /#EXT-X-MAP:.*URI="([^"]+)"/.exec(text);
        const rs = await Promise.all((init ? [init[1]] : []).concat(uris(text)).map(u => get(new URL(u, base).href)));
        const parts = await Promise.all(rs.map(r => r.arrayBuffer()));
        if (id !== loadId) return;
        const type = (rs.at(-1)?.headers.get('content-type') || 'audio/mpeg').split(';')[0];
        start(URL.createObjectURL(new Blob(parts, { type })));
    }

    function load(url, id) {
        triedHls = isHls(url);
        if (!triedHls) return start(url);
        playHls(url, id).catch(e => { console.warn('player: HLS failed', e); if (id === loadId) call('OnPlaybackChanged', false); });
    }

    function lag() {
        if (lagged || Date.now() - lastLag < 60000) return;
        lagged = true;
        lastLag = Date.now();
        call('OnLagDetected');
    }

    const events = {
        timeupdate() {
            clearTimeout(stallTimer);
            const pos = fin(audio.currentTime), dur = fin(audio.duration);
            paint(pos, dur);
            call('OnTimeUpdate', pos, dur);
            n.lyrics?.setTime?.(pos);
        },
        play: () => call('OnPlaybackChanged', true),
        playing: () => { clearTimeout(stallTimer); call('OnPlaybackChanged', true); },
        pause: () => call('OnPlaybackChanged', false),
        ended: () => call('OnEnded'),
        progress: () => paint(fin(audio.currentTime), fin(audio.duration)),
        // A stall of 4 s mid-track (not the start, not a seek) counts as lag.
        waiting() {
            clearTimeout(stallTimer);
            if (audio.currentTime > 1 && !audio.seeking) stallTimer = setTimeout(lag, 4000);
        },
        error() {
            const url = audio.getAttribute('src');
            if (!url) return;
            // A relayed URL can hide a playlist behind a plain path: try it as HLS once.
            if (!triedHls && !url.startsWith('blob:')) {
                triedHls = true;
                const id = loadId;
                return playHls(url, id).catch(() => { if (id === loadId) call('OnPlaybackChanged', false); });
            }
            call('OnPlaybackChanged', false);
        },
    };
    events.stalled = events.waiting;

    const onDown = e => { if (e.target?.id === 'pb-slider') dragging = true; };
    const onUp = () => { if (dragging) setTimeout(() => dragging = false, 50); };
    function onVisibility() {
        if (document.hidden && !background && audio && !audio.paused) { hiddenPause = true; audio.pause(); }
        else if (!document.hidden && hiddenPause) { hiddenPause = false; p.play(); }
    }

    const p = n.player = Object.assign(n.player || {}, {
        init(dotnetRef) {
            ref = dotnetRef;
            if (!audio) {
                audio = new Audio();
                audio.crossOrigin = 'anonymous';
                audio.preload = 'auto';
                for (const [k, f] of Object.entries(events)) audio.addEventListener(k, f);
            }
            document.addEventListener('visibilitychange', onVisibility);
            try {
                // Artwork slower than 3 s suggests a smaller image size; asked at most every 5 minutes.
                imgObserver = new PerformanceObserver(list => {
                    if (list.getEntries().some(e => e.initiatorType === 'img' && e.duration > 3000) && Date.now() - lastSlow > 300000) {
                        lastSlow = Date.now();
                        call('OnSlowImages');
                    }
                });
                imgObserver.observe({ type: 'resource', buffered: false });
            } catch { }
        },
        loadAndPlay(url) {
            clearTimeout(stallTimer);
            lagged = false;
            // The graph starts here, near the click: an HLS load reaches start() only after its
            // fetches, too late for the context to start running.
            graph();
            load(url, ++loadId);
        },
        // No license server is reachable from here, so an EME stream can't be decrypted: stop and
        // report not playing rather than leave a silent element.
        loadAndPlayDrm(url, licenseToken) {
            p.stop();
            console.warn('player: DRM stream not playable here');
            call('OnPlaybackChanged', false);
        },
        play() {
            if (!audio?.getAttribute('src')) return;
            graph();
            audio.play().catch(() => { });
        },
        pause() { audio?.pause(); },
        seek(seconds) {
            if (audio?.getAttribute('src') && Number.isFinite(seconds)) audio.currentTime = seconds;
        },
        stop() {
            loadId++;
            clearTimeout(stallTimer);
            if (!audio) return;
            audio.pause();
            audio.removeAttribute('src');
            audio.load();
            release();
        },
        setVolume(v) {
            volume = Math.min(1, Math.max(0, fin(v)));
            if (audio) audio.volume = volume;
        },
        // #pb-slider comes and goes with the bar, so drags are caught by delegation on the document.
        attachSlider() {
            document.addEventListener('pointerdown', onDown, true);
            document.addEventListener('touchstart', onDown, true);
            document.addEventListener('pointerup', onUp, true);
            document.addEventListener('touchend', onUp, true);
            document.addEventListener('change', onUp, true);
        },
        updateProgress: (position, duration) => paint(fin(position), fin(duration)),
        setBackgroundPlayback(enabled) { background = !!enabled; },
        dispose() {
            p.stop();
            if (audio) for (const [k, f] of Object.entries(events)) audio.removeEventListener(k, f);
            audio = null;
            document.removeEventListener('visibilitychange', onVisibility);
            for (const t of ['pointerdown', 'touchstart']) document.removeEventListener(t, onDown, true);
            for (const t of ['pointerup', 'touchend', 'change']) document.removeEventListener(t, onUp, true);
            imgObserver?.disconnect();
            ref = null;
        },
    });

    n.blobFromBase64 = (base64, mimeType) => {
        try {
            const bin = atob(base64), bytes = new Uint8Array(bin.length);
            for (let i = 0; i < bin.length; i++) bytes[i] = bin.charCodeAt(i);
            return URL.createObjectURL(new Blob([bytes], { type: mimeType }));
        } catch { return null; }
    };

    n.getPlaybackCapabilities = async () => {
        const a = document.createElement('audio'), can = t => !!a.canPlayType(t);
        const key = async name => {
            try {
                await navigator.requestMediaKeySystemAccess(name, [{ initDataTypes: ['cenc', 'sinf'], audioCapabilities: [{ contentType: 'audio/mp4; codecs="mp4a.40.2"' }] }]);
                return true;
            } catch { return false; }
        };
        return {
            aac: can('audio/mp4; codecs="mp4a.40.2"'), mp3: can('audio/mpeg'), opus: can('audio/ogg; codecs="opus"'),
            flac: can('audio/flac'), mse: !!window.MediaSource, nativeHls: can('application/vnd.apple.mpegurl'),
            widevine: await key('com.widevine.alpha'), playready: await key('com.microsoft.playready'), fairplay: await key('com.apple.fps'),
        };
    };
})();
