// Clears the search filters of the web part whose ID is given (all of the page's when none) and posts back.
function resetAELSfilter(id) {
    var tags = ['input', 'select', 'textarea'];
    for (var t = 0; t < tags.length; t++) {
        var els = document.getElementsByTagName(tags[t]);
        for (var i = 0; i < els.length; i++) {
            var el = els[i];
            if (!el.name || el.name.indexOf('__') == 0 || (id && el.name.indexOf(id + '$') < 0)) continue;
            if (el.type == 'checkbox' || el.type == 'radio') el.checked = false;
            else if (el.tagName.toLowerCase() == 'select') el.selectedIndex = 0;
            else if (el.type == 'text' || el.tagName.toLowerCase() == 'textarea') el.value = '';
        }
    }
    if (id && typeof __doPostBack == 'function') __doPostBack(id, '');
}
