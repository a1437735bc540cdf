// Starts the UI: reads entry and screen from the address, binds the buttons, asks the host for its snapshot.
(function () {
  AppState.entry = AppUtils.queryParam('entry', 'bootstrapper');
  AppState.view = AppUtils.queryParam('screen', 'auth') === 'dashboard' ? 'dashboard' : 'auth';
  AppBridge.onError = AppActions.showError;
  AppActions.bind();
  AppActions.init();
})();
