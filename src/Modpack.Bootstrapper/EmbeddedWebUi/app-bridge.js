// Requests to the host through WebView2: { id, method, payload } out, { id, ok, result, error } back.
var AppBridge = (function () {
  var webview = window.chrome && window.chrome.webview;
  var pending = {};
  var nextId = 1;
  var bridge = { call: call, onError: null };

  if (webview) {
    webview.addEventListener('message', function (event) {
      var reply = event.data || {};
      if (!reply.id) {
        // The host could not read a message, so it cannot say which: every waiting request fails.
        var waiting = Object.keys(pending);
        waiting.forEach(function (id) { settle(id, reply); });
        if (!waiting.length && bridge.onError) {
          bridge.onError(reply.error || 'Не удалось разобрать запрос WebView.');
        }
        return;
      }
      settle(reply.id, reply);
    });
  }

  function settle(id, reply) {
    var request = pending[id];
    if (!request) {
      return;
    }
    delete pending[id];
    if (reply.ok) {
      request.resolve(reply.result);
    } else {
      request.reject(new Error(reply.error || 'Неизвестная ошибка.'));
    }
  }

  function call(method, payload) {
    return new Promise(function (resolve, reject) {
      if (!webview) {
        reject(new Error('Мост WebView2 недоступен.'));
        return;
      }
      var id = 'req-' + nextId++;
      pending[id] = { resolve: resolve, reject: reject };
      webview.postMessage({ id: id, method: method, payload: payload || {} });
    });
  }

  return bridge;
})();
