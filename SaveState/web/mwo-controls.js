// Runs on each document of the most-wanted page: hides the page's own settings button, whose
// place the toolbar's "Configurações" takes (the launcher clicks the hidden button).
(function () {
  var style = document.createElement('style');
  style.textContent = '#settings-button { display: none !important; }';
  (document.head || document.documentElement).appendChild(style);
})();
