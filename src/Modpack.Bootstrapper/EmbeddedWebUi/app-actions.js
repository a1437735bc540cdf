// Handlers of the buttons: each runs one bridge request at a time and shows its outcome.
var AppActions = (function () {
  function showMessage(text, tone) {
    AppState.message = text || '';
    AppState.tone = tone;
    AppRender.render();
  }

  function showError(text) {
    showMessage(text, 'error');
  }

  // Runs a request with the buttons disabled; a result's snapshot replaces the one shown.
  function run(method, payload, waitingText, nextView) {
    if (AppState.busy) {
      return Promise.resolve();
    }
    AppState.busy = true;
    showMessage(waitingText || 'Выполняется…', 'info');
    return AppBridge.call(method, payload).then(function (result) {
      var isSnapshot = method === 'host.init';
      AppState.snapshot = isSnapshot ? result : result.snapshot || AppState.snapshot;
      AppState.view = nextView || AppState.view;
      AppState.busy = false;
      showMessage(isSnapshot ? '' : result.message, 'ok');
    }, function (error) {
      AppState.busy = false;
      showError(error.message);
    });
  }

  function init() {
    return run('host.init', null, 'Загрузка…');
  }

  function login(event) {
    event.preventDefault();
    var password = document.getElementById('login-password');
    run('auth.login', { username: document.getElementById('login-username').value, password: password.value }, 'Вход…', 'dashboard')
      .then(function () { if (AppState.tone === 'ok') { password.value = ''; } });
  }

  function oauth(provider) {
    run('auth.oauth', { provider: provider }, 'Завершите вход в открывшемся браузере, launcher ждёт ответа…', 'dashboard');
  }

  function showView(view) {
    AppState.view = view;
    AppRender.render();
  }

  function bind() {
    document.getElementById('login-form').addEventListener('submit', login);
    document.querySelectorAll('[data-provider]').forEach(function (button) {
      button.addEventListener('click', function () { oauth(button.getAttribute('data-provider')); });
    });
    document.querySelectorAll('[data-view]').forEach(function (tab) {
      tab.addEventListener('click', function () { showView(tab.getAttribute('data-view')); });
    });
    document.getElementById('open-core').addEventListener('click', function () { run('launcher.openCore', null, 'Подготовка core…'); });
    document.getElementById('refresh').addEventListener('click', function () { run('launcher.refresh', null, 'Обновление…'); });
    document.getElementById('logout').addEventListener('click', function () { run('auth.logout', null, 'Выход…', 'auth'); });
  }

  return { bind: bind, init: init, showError: showError };
})();
