// Browser Seguro: local YouTube ad filter. Runs at document creation, before page scripts, in every
// document, but acts only on YouTube hosts; it declares no globals and never throws. It leaves
// fetch, XHR and the playback of ordinary videos alone.
(function () {
    try {
        var host = location.hostname.toLowerCase();
        function on(domain) { return host === domain || host.endsWith('.' + domain); }
        if (!on('youtube.com') && !on('youtube-nocookie.com')) return;

        var adKeys = ['adPlacements', 'playerAds', 'adSlots'];
        function strip(value) {
            if (value && typeof value === 'object') adKeys.forEach(function (key) { delete value[key]; });
            return value;
        }

        // The page assigns the initial player response with var or window.; the setter removes
        // its ad fields and keeps the stream data and playability status.
        var player;
        Object.defineProperty(window, 'ytInitialPlayerResponse', {
            configurable: true,
            get: function () { return player; },
            set: function (value) { player = strip(value); }
        });

        // Only parsed player responses lose their ad fields; any other JSON is returned untouched.
        var parse = JSON.parse;
        JSON.parse = function () {
            var result = parse.apply(this, arguments);
            try {
                if (result && typeof result === 'object' && (result.streamingData || result.playabilityStatus || result.videoDetails)) strip(result);
            } catch (e) { }
            return result;
        };

        var css = [
            'ytd-ad-slot-renderer',
            'ytd-in-feed-ad-layout-renderer',
            'ytd-display-ad-renderer',
            'ytd-promoted-sparkles-web-renderer',
            'ytd-promoted-video-renderer',
            'ytd-banner-promo-renderer',
            'ytd-companion-slot-renderer',
            'ytd-action-companion-ad-renderer',
            'ytd-player-legacy-desktop-watch-ads-renderer',
            '#masthead-ad',
            '#player-ads',
            '.ytp-ad-overlay-container'
        ].join(',') + '{display:none !important}';
        // Inserted as soon as the document has a root, and again whenever the SPA removes it.
        function insert() {
            var root = document.head || document.documentElement;
            if (!root || document.getElementById('browser-seguro-ad-filter')) return;
            var style = document.createElement('style');
            style.id = 'browser-seguro-ad-filter';
            style.textContent = css;
            root.appendChild(style);
        }
        insert();
        new MutationObserver(insert).observe(document, { childList: true, subtree: true });

        // Each native skip button is clicked once, visible or not.
        var clicked = new WeakSet();
        setInterval(function () {
            var buttons = document.querySelectorAll('.ytp-skip-ad-button, .ytp-ad-skip-button, .ytp-ad-skip-button-modern');
            for (var i = 0; i < buttons.length; i++) {
                if (clicked.has(buttons[i])) continue;
                clicked.add(buttons[i]);
                buttons[i].click();
            }
        }, 250);
    } catch (e) { }
})();
