// Projects page: list translation projects, open one, run or delete it. Plain JavaScript.
(function () {
  var api = '/api/optilanguagemaster/';
  var root = document.getElementById('olm-projects-root');
  function call(method, url) {
    return fetch(api + url, { method: method, headers: { 'Content-Type': 'application/json' } })
      .then(function (r) { return r.status === 204 ? null : r.json().then(function (j) { if (!r.ok) throw new Error(j.error || r.status); return j; }); });
  }
  function el(tag, attrs, children) {
    var node = document.createElement(tag);
    Object.keys(attrs || {}).forEach(function (k) { if (k === 'text') node.textContent = attrs[k]; else node[k] = attrs[k]; });
    (children || []).forEach(function (c) { node.appendChild(c); });
    return node;
  }
  var list = el('tbody'), detail = el('div'), message = el('p', { className: 'olm-message' });
  function pairs(p) { return p.languagePairs.map(function (lp) { return lp.source + '→' + lp.target; }).join(', '); }
  function open(id) {
    call('GET', 'projects/' + id).then(function (p) {
      detail.textContent = '';
      detail.appendChild(el('h2', { text: p.name + ' (' + p.status + ')' }));
      detail.appendChild(el('table', {}, [el('tbody', {}, p.items.map(function (i) {
        return el('tr', {}, [i.contentName || String(i.contentId), i.contentTypeName || '', i.ancestorPath.join(' / '), i.sourceLanguage + '→' + i.targetLanguage,
          i.resolvedProviderId || '(none)', i.isTranslated === null ? '' : (i.isTranslated ? 'translated' : 'not translated')].map(function (t) { return el('td', { text: t }); }));
      }))]));
      detail.appendChild(el('button', { text: 'Run', disabled: p.status === 'Completed', onclick: function () { act('POST', 'projects/' + id + '/run', id); } }));
      detail.appendChild(el('button', { text: 'Delete', disabled: p.status === 'Completed', onclick: function () { act('DELETE', 'projects/' + id, null); } }));
    }, function (e) { message.textContent = e.message; });
  }
  function act(method, url, reopen) {
    call(method, url).then(function (r) {
      message.textContent = r && r.jobIds ? 'Started ' + r.jobIds.length + ' job(s) for ' + r.totalItems + ' item(s).' : 'Done.';
      detail.textContent = '';
      render();
      if (reopen) open(reopen);
    }, function (e) { message.textContent = e.message; });
  }
  function render() {
    call('GET', 'projects').then(function (projects) {
      list.textContent = '';
      projects.forEach(function (p) {
        list.appendChild(el('tr', {}, [el('td', {}, [el('a', { href: '#', text: p.name, onclick: function (e) { e.preventDefault(); open(p.id); } })]),
          el('td', { text: p.status }), el('td', { text: String(p.itemCount) }), el('td', { text: pairs(p) }), el('td', { text: p.createdBy || '' })]));
      });
    }, function (e) { message.textContent = e.message; });
  }
  root.appendChild(el('div', { className: 'olm-page' }, [el('h1', { text: 'Translation projects' }),
    el('table', {}, [el('thead', {}, [el('tr', {}, ['Name', 'Status', 'Items', 'Languages', 'Created by'].map(function (h) { return el('th', { text: h }); }))]), list]),
    message, detail]));
  render();
})();
