// The current snapshot from the host, the view shown, the busy flag and the last message.
var AppState = {
  entry: 'bootstrapper',
  view: 'auth',
  snapshot: null,
  busy: false,
  message: '',
  tone: 'info'
};
