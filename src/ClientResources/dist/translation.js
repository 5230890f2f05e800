// Translation page: choose languages, browse pages and their blocks, tick items, submit a job and watch it. Plain JavaScript.
(function () {
  var api = '/api/optilanguagemaster/';
  var root = document.getElementById('olm-translation-root');
  var selected = {};
  function call(method, url, body) {
    return fetch(api + url, { method: method, headers: { 'Content-Type': 'application/json' }, body: body ? JSON.stringify(body) : undefined })
      .then(function (r) { return r.json().then(function (j) { if (!r.ok) throw new Error(j.error || r.status); return j; }); });
  }
  function el(tag, attrs, children) {
    var node = document.createElement(tag);
    Object.keys(attrs || {}).forEach(function (k) { if (k === 'text') node.textContent = attrs[k]; else node[k] = attrs[k]; });
    (children || []).forEach(function (c) { node.appendChild(c); });
    return node;
  }
  var source = el('select'), target = el('select'), tree = el('ul'), status = el('pre');
  function node(n) {
    var box = el('input', { type: 'checkbox', checked: !!selected[n.contentId], onchange: function () { if (box.checked) selected[n.contentId] = true; else delete selected[n.contentId]; } });
    var children = el('ul');
    var item = el('li', {}, [box, el('span', { text: ' ' + n.name + ' (' + n.nodeType + ')' })]);
    if (n.nodeType === 'Page') {
      item.appendChild(el('button', { text: 'Blocks', onclick: function () { load('tree/pages/' + n.contentId + '/blocks', children); } }));
      if (n.hasChildren) item.appendChild(el('button', { text: 'Children', onclick: function () { load('tree/pages/' + n.contentId + '/children', children); } }));
    }
    item.appendChild(children);
    return item;
  }
  function load(url, into) {
    call('GET', url + '?sourceLanguage=' + encodeURIComponent(source.value)).then(function (nodes) {
      into.textContent = '';
      nodes.forEach(function (n) { into.appendChild(node(n)); });
    }, function (e) { into.textContent = e.message; });
  }
  function watch(jobId) {
    call('GET', 'jobs/' + jobId).then(function (job) {
      status.textContent = 'Job ' + job.jobId + ': ' + job.status + ' (' + job.completedItems + ' translated, ' + job.cachedItems + ' cached, ' + job.failedItems + ' failed of ' + job.totalItems + ')\n'
        + job.items.map(function (i) { return i.itemName + ': ' + i.status + (i.errorDetail ? ' - ' + i.errorDetail : ''); }).join('\n');
      if (['Completed', 'Failed', 'Cancelled'].indexOf(job.status) < 0) setTimeout(function () { watch(jobId); }, 1000);
    });
  }
  var publish = el('input', { type: 'checkbox' }), translateName = el('input', { type: 'checkbox' });
  function submit() {
    var items = Object.keys(selected).map(function (id) { return { contentId: +id, publishState: publish.checked ? 'Published' : 'Draft', translateName: translateName.checked, translateSlug: false }; });
    call('POST', 'jobs', { sourceLanguage: source.value, targetLanguage: target.value, items: items })
      .then(function (r) { watch(r.jobId); }, function (e) { status.textContent = e.message; });
  }
  call('GET', 'languages').then(function (languages) {
    languages.forEach(function (l, i) {
      source.appendChild(el('option', { value: l.code, text: l.displayName, selected: l.code === 'en' }));
      target.appendChild(el('option', { value: l.code, text: l.displayName, selected: i === 1 }));
    });
    source.onchange = function () { selected = {}; load('tree/pages', tree); };
    root.appendChild(el('div', { className: 'olm-page' }, [el('h1', { text: 'Translate content' }),
      el('label', {}, [el('span', { text: 'Source language' }), source]), el('label', {}, [el('span', { text: 'Target language' }), target]),
      tree, el('label', {}, [publish, el('span', { text: 'Publish translations' })]), el('label', {}, [translateName, el('span', { text: 'Translate names' })]),
      el('button', { text: 'Submit translation job', onclick: submit }), status]));
    load('tree/pages', tree);
  }, function (e) { root.textContent = 'Could not load languages: ' + e.message; });
})();
