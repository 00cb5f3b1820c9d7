// window.nuages: app
// Shell helpers called from C# (MainLayout, PageBase) and from inline handlers (Home's carousel).
window.nuages = window.nuages || {};

(function (n) {
    // online/offline → MainLayout.OnOnline / OnOffline. isOnline works before init: PlayerBar asks first.
    let ref = null;
    const up = () => ref?.invokeMethodAsync('OnOnline');
    const down = () => ref?.invokeMethodAsync('OnOffline');
    n.onlineStatus = {
        init(dotnetRef) {
            ref = dotnetRef;
            window.addEventListener('online', up);
            window.addEventListener('offline', down);
        },
        isOnline: () => navigator.onLine,
        dispose() {
            window.removeEventListener('online', up);
            window.removeEventListener('offline', down);
            ref = null;
        }
    };

    // The ⋯ button's box in viewport coordinates, for the context menu; null when it is gone.
    n.getElementRect = id => {
        const el = document.getElementById(id);
        if (!el) return null;
        const r = el.getBoundingClientRect();
        return { left: r.left, top: r.top, right: r.right, bottom: r.bottom, width: r.width, height: r.height };
    };

    // Inline onclick of a .carousel-arrow: scroll its sibling .feed--row by about one view.
    n.carousel = {
        scroll(btn, dir) {
            const row = btn.closest('.carousel')?.querySelector('.feed--row');
            if (row) row.scrollBy({ left: dir * row.clientWidth * 0.9, behavior: 'smooth' });
        }
    };
})(window.nuages);

window.getViewportSize = () => ({ w: window.innerWidth, h: window.innerHeight });

// Debug page, after every render: keep the log console at its newest line.
window.debugConsole = {
    scrollToBottom() {
        const el = document.getElementById('debug-console');
        if (el) el.scrollTop = el.scrollHeight;
    }
};
