// Small helpers: query parameters, dates and text.
var AppUtils = (function () {
  function queryParam(name, fallback) {
    var value = new URLSearchParams(window.location.search).get(name);
    return value || fallback;
  }

  function formatDate(value) {
    var date = new Date(value);
    return value && !isNaN(date.getTime()) ? date.toLocaleString('ru-RU') : '';
  }

  // Text from the host always goes in as text, never as markup.
  function setText(id, value) {
    document.getElementById(id).textContent = value === undefined || value === null || value === '' ? '—' : String(value);
  }

  return { queryParam: queryParam, formatDate: formatDate, setText: setText };
})();
