// Browser Seguro: hides Twitch ad overlays. Runs at document creation in every document, but acts
// only on twitch.tv and its subdomains; it declares no globals and never throws.
(function () {
    try {
        var host = location.hostname.toLowerCase();
        if (host !== 'twitch.tv' && !host.endsWith('.twitch.tv')) return;
        var css = [
            '[data-a-target="video-ad-label"]',
            '[data-a-target="video-ad-countdown"]',
            '[data-test-selector="sad-overlay"]',
            '[data-test-selector="ad-banner-default-text"]',
            '.stream-display-ad__wrapper',
            '.stream-display-ad__container'
        ].join(',') + '{display:none !important}';
        // Inserted as soon as the document has a root, and again whenever the page removes it.
        function insert() {
            var root = document.head || document.documentElement;
            if (!root || document.getElementById('browser-seguro-twitch-filter')) return;
            var style = document.createElement('style');
            style.id = 'browser-seguro-twitch-filter';
            style.textContent = css;
            root.appendChild(style);
        }
        insert();
        new MutationObserver(insert).observe(document, { childList: true, subtree: true });
    } catch (e) { }
})();
