// Settings page: provider credentials (save, test, delete) and routing rules. Plain JavaScript, no build step.
(function () {
  var api = '/api/optilanguagemaster/';
  var root = document.getElementById('olm-settings-root');
  function call(method, url, body) {
    return fetch(api + url, { method: method, headers: { 'Content-Type': 'application/json' }, body: body ? JSON.stringify(body) : undefined })
      .then(function (r) { return r.status === 204 ? null : r.json().then(function (j) { if (!r.ok) throw new Error(j.error || r.status); return j; }); });
  }
  function el(tag, attrs, children) {
    var node = document.createElement(tag);
    Object.keys(attrs || {}).forEach(function (k) { if (k === 'text') node.textContent = attrs[k]; else node[k] = attrs[k]; });
    (children || []).forEach(function (c) { node.appendChild(c); });
    return node;
  }
  function fieldInput(field, value) {
    if (field.options) {
      var select = el('select', { name: field.key });
      field.options.forEach(function (o) { select.appendChild(el('option', { value: o.value, text: o.label, selected: o.value === (value || field.defaultValue) })); });
      return select;
    }
    return el('input', { name: field.key, type: field.isSecret ? 'password' : 'text', value: value || '', placeholder: field.isSecret ? '(unchanged)' : (field.placeholder || '') });
  }
  function providerForm(p, rerender) {
    var values = Object.assign({}, p.configValues, p.nonSecretCredentialValues);
    var inputs = p.fields.concat(p.configFields).map(function (f) { return { field: f, input: fieldInput(f, values[f.key]) }; });
    var enabled = el('input', { type: 'checkbox', checked: p.isEnabled });
    var message = el('span', { className: 'olm-message' });
    function collect() { var v = {}; inputs.forEach(function (i) { v[i.field.key] = i.input.value; }); return v; }
    var state = (p.isConfigured ? 'configured' : 'not configured') + (p.lastValidated ? ', validated ' + p.lastValidated : '') + (p.validationFailed ? ', failed: ' + p.validationError : '');
    return el('fieldset', {}, [el('legend', { text: p.displayName + ' (' + state + ')' })]
      .concat(inputs.map(function (i) { return el('label', {}, [el('span', { text: i.field.label }), i.input]); }))
      .concat([el('label', {}, [enabled, el('span', { text: 'Enabled' })]),
        el('button', { text: 'Save', onclick: function () { call('POST', 'credentials/' + p.providerId, { isEnabled: enabled.checked, values: collect() }).then(rerender, function (e) { message.textContent = e.message; }); } }),
        el('button', { text: 'Test', onclick: function () { call('POST', 'credentials/' + p.providerId + '/test', { values: collect() }).then(function (r) { message.textContent = r.success ? 'Credentials accepted.' : r.error; setTimeout(rerender, 1500); }); } }),
        el('button', { text: 'Delete', onclick: function () { call('DELETE', 'credentials/' + p.providerId).then(rerender); } }),
        message]));
  }
  function rulesTable(rules, providers, rerender) {
    var body = el('tbody');
    function addRow(r) {
      var provider = el('select');
      providers.forEach(function (p) { provider.appendChild(el('option', { value: p.providerId, text: p.displayName, selected: p.providerId === r.providerId })); });
      var row = el('tr', {}, [el('td', {}, [el('input', { value: r.label || '', placeholder: 'Label' })]),
        el('td', {}, [el('input', { value: r.sourceLanguage || '', placeholder: 'any' })]),
        el('td', {}, [el('input', { value: r.targetLanguage || '', placeholder: 'any' })]),
        el('td', {}, [provider]), el('td', {}, [el('input', { type: 'checkbox', checked: r.isEnabled !== false })]),
        el('td', {}, [el('button', { text: 'Remove', onclick: function () { row.remove(); } })])]);
      row.ruleId = r.id;
      body.appendChild(row);
    }
    rules.forEach(addRow);
    var message = el('span', { className: 'olm-message' });
    function save() {
      var list = Array.prototype.map.call(body.rows, function (row) {
        var cells = row.querySelectorAll('input,select');
        return { id: row.ruleId || '00000000-0000-0000-0000-000000000000', label: cells[0].value, sourceLanguage: cells[1].value, targetLanguage: cells[2].value, providerId: cells[3].value, isEnabled: cells[4].checked };
      });
      call('PUT', 'routing-rules', { rules: list }).then(rerender, function (e) { message.textContent = e.message; });
    }
    return el('section', {}, [el('h2', { text: 'Routing rules' }),
      el('table', {}, [el('thead', {}, [el('tr', {}, ['Label', 'Source', 'Target', 'Provider', 'Enabled', ''].map(function (h) { return el('th', { text: h }); }))]), body]),
      el('button', { text: 'Add rule', onclick: function () { addRow({}); } }), el('button', { text: 'Save rules', onclick: save }), message]);
  }
  function render() {
    Promise.all([call('GET', 'credentials'), call('GET', 'routing-rules')]).then(function (data) {
      root.textContent = '';
      root.appendChild(el('div', { className: 'olm-page' }, [el('h1', { text: 'Language Master settings' }), el('h2', { text: 'Providers' })]
        .concat(data[0].map(function (p) { return providerForm(p, render); }))
        .concat([rulesTable(data[1], data[0], render)])));
    }, function (e) { root.textContent = 'Could not load settings: ' + e.message; });
  }
  render();
})();
