// Shared by the library (index.html) and the toolbar over a game (controls.html). A button posts
// its data-message to the launcher; "__mute" posts the opposite of the state last pushed. The
// launcher pushes its state back through the functions below.
var muted = false;

function send(message) { window.chrome.webview.postMessage(message); }

document.addEventListener('click', function (event) {
  var button = event.target.closest('button[data-message]');
  if (!button) return;
  var message = button.getAttribute('data-message');
  send(message === '__mute' ? '__mute:' + !muted : message);
});

window.setControlState = function (fullscreen, isMuted) {
  muted = isMuted;
  document.getElementById('fullscreen').textContent = fullscreen ? 'Sair da tela cheia' : 'Tela cheia';
  document.getElementById('mute').textContent = isMuted ? 'Ativar som' : 'Silenciar';
};

window.setUpdateState = function (state) {
  var text = 'Versão ' + state.version;
  if (state.update) text += ' · versão ' + state.update + ' disponível';
  if (state.checking) text += ' · verificando atualizações…';
  if (state.installing) text += ' · instalando…';
  document.getElementById('update').textContent = text;
};

window.setGameTitle = function (title) { document.getElementById('title').textContent = title; };

window.addEventListener('load', function () { send('__ready'); });
