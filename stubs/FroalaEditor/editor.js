// Stands in for the Froala editor, which froala.html and froala_v4.html load: a contenteditable
// area with a small toolbar. The host drives it through the global functions below, and it
// reports to the host with text messages: window.external.notify in the WPF browser, the
// "mdevice" host object in WebView2.
var editor = document.getElementById('editor');
var toolbar = document.getElementById('toolbar');
var extended = false;
var lastHtml = '';
var serverImages = [];
var savedRange = null;

function notify(message) {
    try {
        if (window.chrome && window.chrome.webview) {
            window.chrome.webview.hostObjects.mdevice.Notify(message);
        } else {
            window.external.notify(message);
        }
    } catch (e) { }
}

// extended: the froala_v4.html messages (expand, font size, fullscreen, removed images);
// otherwise the froala.html ones (paste, context menu).
function startEditor(isExtended) {
    extended = isExtended;
    editor.contentEditable = 'true';

    var buttons = toolbar.getElementsByTagName('button');
    for (var i = 0; i < buttons.length; i++) {
        buttons[i].onmousedown = function () { return false; };
        if (buttons[i].getAttribute('data-command')) {
            buttons[i].onclick = function () {
                document.execCommand(this.getAttribute('data-command'), false, null);
                changed();
            };
        }
    }
    document.getElementById('expand').onclick = function () { notify('expandClicked'); };
    document.getElementById('fullscreen').onclick = function () { notify('fullscreenClicked'); };
    if (extended) {
        document.getElementById('expand').className = 'right';
    }

    var fontSize = document.getElementById('fontSize');
    fontSize.onmousedown = function () {
        savedRange = editorRange();
        if (extended) notify('fontSizeMouseDown');
    };
    fontSize.onchange = function () {
        if (savedRange) selectRange(savedRange);
        if (fontSize.value) document.execCommand('fontSize', false, fontSize.value);
        fontSize.selectedIndex = 0;
        changed();
    };

    editor.oninput = changed;
    editor.onkeyup = changed;
    editor.oncut = function () { setTimeout(changed, 0); };
    editor.onclick = function () { notify('onclick'); };
    editor.onpaste = function (e) {
        if (!extended) notify('onPaste');
        if (pasteImage(e)) return false;
        setTimeout(changed, 0);
    };
    if (!extended) {
        editor.oncontextmenu = function () {
            notify('onContextMenu');
            return false;
        };
    }
}

function isInEditor(node) {
    while (node) {
        if (node === editor) return true;
        node = node.parentNode;
    }
    return false;
}

function editorRange() {
    var selection = window.getSelection();
    if (selection.rangeCount > 0 && isInEditor(selection.getRangeAt(0).commonAncestorContainer)) {
        return selection.getRangeAt(0);
    }
    var range = document.createRange();
    range.selectNodeContents(editor);
    range.collapse(false);
    return range;
}

function selectRange(range) {
    var selection = window.getSelection();
    selection.removeAllRanges();
    selection.addRange(range);
}

function findServerImages() {
    var list = [];
    var images = editor.getElementsByTagName('img');
    for (var i = 0; i < images.length; i++) {
        if (images[i].src.indexOf('filemanager/file/') >= 0) list.push(images[i].src);
    }
    return list;
}

function changed() {
    if (editor.innerHTML === lastHtml) return;
    lastHtml = editor.innerHTML;
    if (extended) {
        var now = findServerImages();
        for (var i = 0; i < serverImages.length; i++) {
            if (now.indexOf(serverImages[i]) < 0) notify('imageRemoved:' + serverImages[i]);
        }
        serverImages = now;
    }
    notify('contentChanged');
}

// An image on the clipboard (a screenshot) goes in as a data URI.
function pasteImage(e) {
    var items = e.clipboardData && e.clipboardData.items;
    if (!items) return false;
    for (var i = 0; i < items.length; i++) {
        if (items[i].kind === 'file' && items[i].type.indexOf('image/') === 0) {
            var reader = new FileReader();
            reader.onload = function () { insertHtml('<img src="' + reader.result + '">'); };
            reader.readAsDataURL(items[i].getAsFile());
            return true;
        }
    }
    return false;
}

function getHtml() {
    return editor.innerHTML;
}

function setHtml(html) {
    editor.innerHTML = html || '';
    lastHtml = editor.innerHTML;
    serverImages = findServerImages();
}

function getBase64() {
    return btoa(unescape(encodeURIComponent(editor.innerHTML)));
}

function setBase64(base64) {
    setHtml(decodeURIComponent(escape(atob(base64))));
}

function insertHtml(html) {
    var range = editorRange();
    range.deleteContents();
    var holder = document.createElement('div');
    holder.innerHTML = html;
    var fragment = document.createDocumentFragment();
    var last = null;
    while (holder.firstChild) last = fragment.appendChild(holder.firstChild);
    range.insertNode(fragment);
    if (last) {
        range.setStartAfter(last);
        range.collapse(true);
        selectRange(range);
    }
    changed();
}

function loadImageFromBlob(base64) {
    insertHtml('<img src="data:image/png;base64,' + base64 + '">');
}

function getSelectedHtml() {
    var selection = window.getSelection();
    if (selection.rangeCount === 0) return '';
    var holder = document.createElement('div');
    holder.appendChild(selection.getRangeAt(0).cloneContents());
    return holder.innerHTML;
}

function selectAll() {
    var range = document.createRange();
    range.selectNodeContents(editor);
    selectRange(range);
}

function setAtStart() {
    var range = document.createRange();
    range.selectNodeContents(editor);
    range.collapse(true);
    selectRange(range);
    editor.scrollTop = 0;
}

function requestFocus() {
    editor.focus();
}

function clearFocus() {
    editor.blur();
    window.getSelection().removeAllRanges();
}

function toggleFullscreen() {
    document.body.className = document.body.className === 'fullscreen' ? '' : 'fullscreen';
}

function setFulscreenBtn() {
    document.getElementById('fullscreen').className = 'right';
}

function setHeight(height) {
    if (height > 0) editor.style.height = height + 'px';
}

function setToolbarColor(color) {
    toolbar.style.backgroundColor = color;
}
