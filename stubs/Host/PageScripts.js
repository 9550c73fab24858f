// Stand-in for SharePoint's page scripts (init.js, sp.ui.dialog.js): only the members the web part's scripts call.
// SharePointPage writes this into every page before the web parts' own scripts.

// the functions to call once the body has loaded (SharePoint's body onload calls them by name)
var _spBodyOnLoadFunctionNames = [];
window.addEventListener('load', function () {
    for (var i = 0; i < _spBodyOnLoadFunctionNames.length; i++) window[_spBodyOnLoadFunctionNames[i]]();
});

var SP = {
    // scripts on demand: everything is loaded already
    SOD: {
        executeFunc: function (file, fn, callback) { if (callback) callback(); },
        registerSod: function (file, url) { }
    },
    UI: {
        $create_DialogOptions: function () { return {}; },
        ModalDialog: {
            // an in-page dialog: the title, then options.html (an element) or an iframe of options.url; its close
            // button removes it and calls dialogReturnValueCallback with the result "cancel" (0)
            showModalDialog: function (options) {
                var overlay = document.createElement('div');
                overlay.className = 'ms-dlgOverlay';
                overlay.style.cssText = 'position:fixed;left:0;top:0;right:0;bottom:0;background:rgba(0,0,0,0.4);z-index:1000';
                var dialog = document.createElement('div');
                dialog.className = 'ms-dlgContent';
                dialog.style.cssText = 'margin:40px auto;width:fit-content;max-height:85%;overflow:auto;background:#fff;border:1px solid #ababab';
                var title = document.createElement('h2');
                title.className = 'ms-dlgTitleText';
                title.style.cssText = 'margin:0;padding:8px 10px';
                title.textContent = options.title || '';
                var close = document.createElement('a');
                close.className = 'ms-dlgCloseBtn';
                close.href = '#';
                close.title = 'Close dialog';
                close.textContent = '\u00d7';
                close.style.cssText = 'float:right;text-decoration:none;color:#444';
                close.onclick = function () {
                    document.body.removeChild(overlay);
                    if (options.dialogReturnValueCallback) options.dialogReturnValueCallback(0, null);
                    return false;
                };
                title.appendChild(close);
                dialog.appendChild(title);
                if (options.html) dialog.appendChild(options.html);
                else {
                    var frame = document.createElement('iframe');
                    frame.src = options.url;
                    frame.width = options.width || 800;
                    frame.height = options.height || 500;
                    frame.style.border = 'none';
                    dialog.appendChild(frame);
                }
                overlay.appendChild(dialog);
                document.body.appendChild(overlay);
            },
            // after a dialog: reload the page (without a postback) when its result is OK (1)
            RefreshPage: function (dialogResult) {
                if (dialogResult == 1) location.href = location.href.split('#')[0];
            }
        }
    }
};
