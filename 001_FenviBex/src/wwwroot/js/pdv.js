// Funções de página chamadas pelo PDV (IJSRuntime "pdv.*").
window.pdv = (function () {
    var escapeRef = null, authenticated = false;
    var search = null, capture = false, cashClose = false, spaceSearches = false;
    var scan = '', scanTimer = 0;
    var pane = null;

    function editable(el) {
        return !!el && (el.isContentEditable || /^(INPUT|TEXTAREA|SELECT)$/.test(el.tagName));
    }

    // Digitação de pessoa (sem rajada) fora do campo vai para a busca.
    function flushTyped() {
        scanTimer = 0;
        if (!scan || !search) return;
        search.focus();
        search.value += scan;
        scan = '';
        search.dispatchEvent(new Event('input', { bubbles: true }));
    }

    document.addEventListener('keydown', function (e) {
        if (e.key === 'Escape' && escapeRef && authenticated) {
            escapeRef.invokeMethodAsync('HandleEscapeFromJs');
            return;
        }
        // Teclas que o navegador tomaria para si (ajuda, recarregar, salvar...) ficam só com o PDV.
        if (/^F([1-9]|1[012])$/.test(e.key) || (e.ctrlKey && /^[dirst]$/i.test(e.key))
            || (e.ctrlKey && /^x$/i.test(e.key) && cashClose && !(search && search.value))) {
            e.preventDefault();
            return;
        }
        if (!capture || !search || e.ctrlKey || e.altKey || e.metaKey) return;
        var target = document.activeElement;
        if (target === search) {
            if (e.key === ' ' && spaceSearches && search.value.trim()) e.preventDefault();
            return;
        }
        if (editable(target)) return;
        // Leitor de código: caracteres em rajada terminados por Enter, lançados direto no PDV.
        if (e.key === 'Enter' && scanTimer && scan.length >= 3 && escapeRef) {
            e.preventDefault();
            clearTimeout(scanTimer);
            scanTimer = 0;
            escapeRef.invokeMethodAsync('SubmitScannedCodeFromJs', scan);
            scan = '';
            return;
        }
        if (e.key.length !== 1) return;
        e.preventDefault();
        scan += e.key;
        clearTimeout(scanTimer);
        scanTimer = setTimeout(flushTyped, 60);
    }, true);

    function report() {
        if (!pane) return;
        var r = pane.el.getBoundingClientRect();
        var visible = document.body.contains(pane.el) && r.width > 0 && r.height > 0;
        var key = [visible, r.left, r.top, r.width, r.height].join();
        if (key === pane.last) return;
        pane.last = key;
        pane.ref.invokeMethodAsync('ReportBounds', visible, r.left, r.top, r.width, r.height);
    }

    return {
        focus: function (el, select) {
            if (!el || !el.focus) return;
            el.focus();
            if (select && el.select) el.select();
        },
        focusFlow: function (card) {
            var first = card && card.querySelector('input:not([disabled]), select:not([disabled]), textarea:not([disabled]), button:not([disabled])');
            if (first) first.focus();
        },
        scrollCartEnd: function (id) {
            var list = document.getElementById(id);
            if (list) list.scrollTop = list.scrollHeight;
        },
        // Escreve o texto do PDV no campo mantendo o que foi digitado depois do último valor conhecido.
        setSearchValue: function (el, text, lastKnown) {
            if (!el) return '';
            var value = el.value || '';
            var typed = value.indexOf(lastKnown || '') === 0 ? value.slice((lastKnown || '').length) : '';
            el.value = (text || '') + typed;
            return typed;
        },
        readSearch: function (el) {
            return el ? el.value : null;
        },
        setSearchCapture: function (el, on, cashCloseAvailable, spaceSearchesTyped) {
            search = el; capture = on; cashClose = cashCloseAvailable; spaceSearches = spaceSearchesTyped;
        },
        setEscapeHandler: function (ref, isAuthenticated) {
            escapeRef = ref; authenticated = isAuthenticated;
        },
        sound: {
            play: function (id, volume) {
                var audio = new Audio('sounds/' + id + '.wav');
                audio.volume = Math.max(0, Math.min(1, (volume || 0) / 100));
                return audio.play().catch(function () { });
            }
        },
        pane: {
            start: function (el, ref) {
                pdv.pane.stop();
                pane = { el: el, ref: ref, last: '', timer: setInterval(report, 300) };
                addEventListener('resize', report);
                report();
            },
            stop: function () {
                if (!pane) return;
                clearInterval(pane.timer);
                removeEventListener('resize', report);
                pane = null;
            }
        }
    };
})();
