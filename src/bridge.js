// The bridge between the page and the native window, injected before the page's own script.
// The windows rewrite some of its lines by their exact text (the post line, the open call, the
// native player, cast kinds and mirroring flags, the recordings text), so those stay as written.
(function () {
  'use strict';

  function post(method, args) {
    window.chrome.webview.postMessage({ m: method, a: args || [] });
  }

  var listeners = {};
  function emit(name, news) {
    (listeners[name] || []).forEach(function (listener) { listener(news); });
  }

  // Page -> native. Windows leaves the cast flags as they are, so they are read through typeof.
  window.SybelorNative = {
    nativePlayer: NATIVE_PLAYER,
    castKinds: typeof CAST_KINDS === 'string' ? CAST_KINDS : '',
    canMirror: typeof CAN_MIRROR === 'boolean' ? CAN_MIRROR : false,
    open: function (tk, url, ua, startMs, title) {
      post('open', [tk, url, ua, startMs, title || 'SYBELOR']);
    },
    // Every other method of the contract: call('seek', ms), call('volume', level, muted), ...
    call: function (method) {
      post(method, Array.prototype.slice.call(arguments, 1));
    },
    on: function (name, listener) {
      (listeners[name] = listeners[name] || []).push(listener);
    }
  };

  // Native -> page: each callback hands its news on to the page's listeners.
  window.SybelorDesktop = {
    event: function (tk, type, data, posMs, durMs, bandwidth, tracksJson) {
      emit('event', { tk: tk, type: type, data: data, pos: posMs, dur: durMs, bandwidth: bandwidth,
        tracks: tracksJson ? JSON.parse(tracksJson) : null });
    },
    device: function (info) { emit('device', info); },
    recordingChanged: function (on, path) {
      emit('recording', { on: on, path: path,
        text: on ? 'Recording…' : path ? 'Recording saved in Videos › SYBELOR' : 'The recording could not be saved.' });
    },
    updateFound: function (version) { emit('update', { outcome: 'available', version: version }); },
    updateResult: function (result) {
      // Windows names the outcome "outcome", the Mac "state".
      emit('update', { outcome: result.outcome || result.state, current: result.current,
        version: result.version, notes: result.notes });
    },
    updateProgress: function (percent) { emit('update', { outcome: 'downloading', percent: percent }); },
    updateFailed: function (text) { emit('update', { outcome: 'failed', text: text }); },
    pipChanged: function (on) { emit('pip', on); },
    fullscreenChanged: function (on) { emit('fullscreen', on); },
    clipboardText: function (text) { emit('clipboard', text); }
  };
})();
