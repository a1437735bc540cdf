// Draws the auth and dashboard views and the backend line from AppState.
var AppRender = (function () {
  var setText = AppUtils.setText;

  function render() {
    var snapshot = AppState.snapshot || {};
    var backend = snapshot.backend || {};
    var session = snapshot.session || {};
    var launcher = snapshot.launcher || {};

    ['auth', 'dashboard'].forEach(function (view) {
      document.getElementById('view-' + view).hidden = AppState.view !== view;
    });
    document.querySelectorAll('[data-view]').forEach(function (tab) {
      tab.classList.toggle('active', tab.getAttribute('data-view') === AppState.view);
    });
    document.querySelectorAll('button').forEach(function (button) {
      button.disabled = AppState.busy;
    });

    var message = document.getElementById('message');
    message.hidden = !AppState.message;
    message.textContent = AppState.message;
    message.className = 'message ' + AppState.tone;
    setText('entry', AppState.entry);

    setText('backend-url', backend.serverUrl);
    setText('backend-online', backend.online ? 'онлайн' : 'офлайн');
    document.getElementById('backend-online').className = 'badge' + (backend.online ? ' ok' : '');
    setText('backend-status', backend.lastStatusMessage);
    setText('backend-error', backend.lastErrorMessage);

    setText('session-user', session.authenticated ? session.username : 'вход не выполнен');
    setText('session-roles', (session.roles || []).join(', '));
    var ends = AppUtils.formatDate(session.subscriptionEndsAtUtc);
    setText('session-subscription', (session.hasActiveSubscription ? 'активна' : 'не активна') + (ends ? ' до ' + ends : ''));

    setText('launcher-status', launcher.statusText);
    document.getElementById('launcher-progress').value = launcher.progress || 0;
    setText('launcher-meta', launcher.progressMeta);
    setText('launcher-core', launcher.coreVersion);
    setText('launcher-available', launcher.availableCoreVersion);
    setText('launcher-bootstrap', launcher.bootstrapVersion);
    setText('launcher-path', launcher.installPath);
    setText('launcher-sync', launcher.lastSyncText);
  }

  return { render: render };
})();
