// Страница терминала TermitMc: xterm.js, связь с окном через сообщения WebView2.
// Хост шлёт: options, data (байты вывода в base64), notice, paste, clear-selection, focus,
// request (id, what); страница шлёт: ready, input, resize, cwd, bell, selection, tail,
// response, и файлы, брошенные из проводника (postMessageWithAdditionalObjects).
(function () {
    const host = window.chrome.webview;
    const term = new Terminal({ allowProposedApi: true, scrollback: 10000 });
    const fit = new FitAddon.FitAddon();
    term.loadAddon(fit);
    term.open(document.getElementById('terminal'));

    const post = (message) => host.postMessage(message);

    term.onData((data) => post({ type: 'input', data }));
    term.onBinary((data) => post({ type: 'input', data, binary: true }));
    term.onResize(({ cols, rows }) => post({ type: 'resize', cols, rows }));
    term.onBell(() => post({ type: 'bell' }));
    term.onSelectionChange(() => post({ type: 'selection', text: term.getSelection() }));

    // OSC 7: ESC ] 7 ; file://<host><path> BEL — текущая папка шелла.
    term.parser.registerOscHandler(7, (data) => {
        const match = /^file:\/\/[^/]*(\/.*)$/.exec(data);
        if (match) post({ type: 'cwd', path: match[1] });
        return true;
    });

    // Последние строки до курсора — по ним хост узнаёт приглашение шелла.
    let tailTimer = 0;
    function tailLines() {
        const buffer = term.buffer.active;
        const last = buffer.baseY + buffer.cursorY;
        const lines = [];
        for (let y = Math.max(0, last - 4); y <= last; y++) {
            const line = buffer.getLine(y);
            lines.push(line ? line.translateToString(true) : '');
        }
        return lines;
    }
    function queueTail() {
        clearTimeout(tailTimer);
        tailTimer = setTimeout(() => post({ type: 'tail', lines: tailLines() }), 150);
    }

    function bufferText() {
        const buffer = term.buffer.active;
        const lines = [];
        for (let y = 0; y < buffer.length; y++) {
            const line = buffer.getLine(y);
            lines.push(line ? line.translateToString(true) : '');
        }
        while (lines.length > 0 && lines[lines.length - 1] === '') lines.pop();
        return lines.join('\r\n');
    }

    function decode(base64) {
        const raw = atob(base64);
        const bytes = new Uint8Array(raw.length);
        for (let i = 0; i < raw.length; i++) bytes[i] = raw.charCodeAt(i);
        return bytes;
    }

    function fitNow() {
        try { fit.fit(); } catch (e) { /* страница ещё без размера */ }
    }

    host.addEventListener('message', (event) => {
        const m = event.data;
        switch (m.type) {
            case 'options':
                for (const [key, value] of Object.entries(m.options)) term.options[key] = value;
                document.body.style.background = (m.options.theme && m.options.theme.background) || '#000';
                fitNow();
                break;
            case 'data':
                term.write(decode(m.data), queueTail);
                break;
            case 'notice':
                term.write('\r\n\x1b[33m' + m.text + '\x1b[0m\r\n');
                break;
            case 'paste':
                term.paste(m.text);
                break;
            case 'clear-selection':
                term.clearSelection();
                break;
            case 'focus':
                term.focus();
                break;
            case 'request':
                post({ type: 'response', id: m.id, value: m.what === 'buffer' ? bufferText() : tailLines() });
                break;
        }
    });

    // Файлы из проводника: WebView2 отдаёт их хосту как CoreWebView2File.
    window.addEventListener('dragover', (e) => { e.preventDefault(); e.dataTransfer.dropEffect = 'copy'; });
    window.addEventListener('drop', (e) => {
        e.preventDefault();
        if (e.dataTransfer.files.length > 0)
            host.postMessageWithAdditionalObjects({ type: 'files' }, e.dataTransfer.files);
    });

    new ResizeObserver(fitNow).observe(document.getElementById('terminal'));
    fitNow();
    term.focus();
    post({ type: 'ready', cols: term.cols, rows: term.rows });
})();
