// Runs at the end of web/index.html, loaded in headless Chromium with bridge.js injected and a
// stand-in window.chrome.webview that keeps every post (tests/run.sh builds that page). It works
// every control, checks what each one posts, hands the page each SybelorDesktop callback, checks
// what it shows, and writes one result line into the page.
(function () {
  var posts = window.chrome.webview.posts, passed = 0, failed = [];
  function $(id) { return document.getElementById(id); }
  function check(what, ok, seen) { if (ok) passed++; else failed.push(what + ': ' + seen); }
  function posts_(what, action, m, a) {
    posts.length = 0;
    action();
    var want = JSON.stringify({ m: m, a: a || [] });
    check(what, posts.some(function (p) { return JSON.stringify(p) === want; }), JSON.stringify(posts));
  }
  function shows(what, id, text) { check(what, ($(id).textContent + $(id).value).indexOf(text) >= 0, $(id).textContent); }
  function click(id) { return function () { $(id).click(); }; }
  function set(id, value, type) {
    return function () {
      var e = $(id);
      if (e.type === 'checkbox') e.checked = value; else e.value = value;
      e.dispatchEvent(new Event(type || 'change'));
    };
  }
  var D = window.SybelorDesktop, url = 'http://127.0.0.1/live.m3u8';

  check('rect on load', posts.some(function (p) { return p.m === 'rect' && p.a.join() === '660,40,1220,686'; }), JSON.stringify(posts));
  check('device on load', posts.some(function (p) { return p.m === 'device'; }), JSON.stringify(posts));
  check('language', I18n.lang() === 'en', I18n.lang());

  $('title').value = 'News'; $('address').value = url; $('add').click();
  posts_('play', function () { document.querySelector('#list button').click(); }, 'open', [1, url, '', 0, 'News']);
  check('state', Player.state() === 'playing', Player.state());
  posts_('pause', click('pause'), 'pause');
  posts_('resume', function () { Player.togglePause(); }, 'resume');
  D.event(1, 'time', 5000, 5000, 60000, 0, null);
  shows('time', 'time', '0:05 / 1:00');
  D.event(1, 'state', 'playing', 5000, 60000, 2000000, null);
  shows('state event', 'now', 'playing');
  posts_('seek', set('seek', 30), 'seek', [30000]);
  posts_('volume', set('volume', 40, 'input'), 'volume', [40, false]);
  posts_('mute', set('mute', true), 'volume', [40, true]);
  posts_('aspect', set('aspect', 'stretch'), 'aspect', ['stretch']);
  D.event(1, 'tracks', 0, 0, 60000, 0, JSON.stringify({ audio: [{ index: 1, lang: 'eng', name: '', channels: 2, current: true },
    { index: 2, lang: 'ara', name: 'Arabic', channels: 2, current: false }], text: [{ index: 3, lang: 'eng', name: 'English', channels: 0, current: true }],
    video: null, engine: 'mpv' }));
  shows('audio tracks', 'audio', 'Arabic');
  posts_('audio track', set('audio', 2), 'track', ['AUDIO', 2]);
  posts_('subtitles off', set('subtitles', -1), 'track', ['SUBTITLES', -1]);
  D.event(1, 'error', 'Stream unavailable', 0, 0, 0, null);
  shows('error', 'now', 'Stream unavailable');
  posts_('fullscreen', click('fullscreen'), 'fullscreen');
  posts_('leave fullscreen', function () { dispatchEvent(new KeyboardEvent('keydown', { key: 'Escape' })); }, 'setfullscreen', [false]);
  D.fullscreenChanged(true);
  shows('fullscreen changed', 'fullscreen', 'Leave full screen');
  posts_('pip', click('pip'), 'pip');
  posts_('pip changed', function () { D.pipChanged(true); }, 'rect', [0, 0, 1920, 1080]);
  posts_('pip drag', function () { $('pipdrag').dispatchEvent(new MouseEvent('mousedown')); }, 'pipdrag');
  posts_('pip bigger', click('pipbigger'), 'pipsize', [1]);
  posts_('pip smaller', click('pipsmaller'), 'pipsize', [-1]);
  D.pipChanged(false);
  posts_('record', click('record'), 'record', ['News']);
  D.recordingChanged(true, '/tmp/News.mkv');
  shows('recording', 'recording', 'Recording…');
  posts_('stop recording', click('record'), 'stoprecord');
  D.recordingChanged(false, '/tmp/News.mkv');
  shows('recording saved', 'recording', 'Recording saved in Videos › SYBELOR');
  posts_('recordings', click('recordings'), 'recordings');
  posts_('copy', click('copy'), 'setclipboard', [url]);
  posts_('paste', click('paste'), 'clipboard');
  D.clipboardText('http://127.0.0.1/other.m3u8');
  shows('clipboard text', 'address', 'other.m3u8');

  check('cast shown', !$('cast').classList.contains('hidden'), $('cast').className);
  posts_('cast scan', click('castscan'), 'castscan');
  Cast.devices({ list: [{ id: 'dlna:tv', name: 'TV', kind: 'dlna', model: '' }], scanning: false, kinds: 'cast,dlna' });
  posts_('cast play', click('castplay'), 'castplay', ['dlna:tv', JSON.stringify({ url: url, ua: '', title: 'News', mime: 'application/x-mpegURL', live: true, startAt: 0 })]);
  Cast.status({ state: 'playing', pos: 100, dur: 600, id: 'dlna:tv', name: 'TV', kind: 'dlna' });
  shows('cast status', 'caststatus', 'playing on TV');
  posts_('cast pause', click('castpause'), 'castcontrol', ['pause', 0]);
  posts_('cast play on', click('castresume'), 'castcontrol', ['play', 0]);
  posts_('cast seek', click('castback'), 'castcontrol', ['seek', 70]);
  posts_('cast volume', set('castvolume', 30), 'castcontrol', ['volume', 0.3]);
  posts_('cast stop', click('caststop'), 'caststop');

  posts_('update check', click('updatecheck'), 'updatecheck');
  D.updateResult({ outcome: 'available', current: '1.0.0', version: '1.1.0', notes: 'Faster.' });
  shows('update available', 'update', 'Version 1.1.0 is available');
  posts_('update install', click('updateinstall'), 'updateinstall');
  D.updateProgress(42);
  shows('update progress', 'update', '42%');
  D.updateFailed('The download failed its safety check.');
  shows('update failed', 'update', 'safety check');
  D.updateResult({ state: 'latest', current: '1.0.0' });
  shows('update latest (Mac)', 'update', 'up to date');
  D.updateFound('1.2.0');
  shows('update found', 'update', '1.2.0');
  D.device({ id: 'mac-1', model: 'Apple Mac', release: '14.1 arm64' });
  shows('device (Mac)', 'device', '14.1 arm64');
  D.device({ id: 'win-1', model: 'PC', version: '11 build 22631 x64' });
  shows('device (Windows)', 'device', '11 build');
  set('engine', 'mpv')();
  check('player preference', Prefs.get('player') === 'mpv', Prefs.get('player'));
  App.go('settings');
  posts_('external link', function () { document.querySelector('a[href]').click(); }, 'external', ['https://mpv.io/']);

  posts_('next stream', function () { App.press(33); }, 'open', [2, url, '', 0, 'News']);
  $('title').value = 'Sports'; $('address').value = 'http://127.0.0.1/sports.mp4'; $('add').click();
  Player.play(1);
  document.querySelector('#list button:last-child').click();
  D.event(Player.tk, 'state', 'playing', 0, 0, 0, null);
  shows('remove above the playing', 'now', 'Sports · playing');
  // The page's own player, as when there is no native one.
  window.SybelorNative.nativePlayer = false;
  Player.play(0);
  posts.length = 0;
  $('seek').max = 600;
  set('seek', 30)();
  set('volume', 40, 'input')();
  var video = $('video');
  check('own player', video.currentTime === 30 && video.volume === 0.4 && video.muted && !posts.length,
    [video.currentTime, video.volume, video.muted, JSON.stringify(posts)].join());
  Player.close();
  window.SybelorNative.nativePlayer = true;
  posts_('stop key', function () { App.press(413); }, 'close');
  posts_('close', click('close'), 'close');
  posts_('exit', click('exit'), 'exit');

  var line = document.createElement('pre');
  line.id = 'result';
  line.textContent = 'page: ' + passed + ' passed, ' + failed.length + ' failed\n' + failed.join('\n');
  document.body.append(line);
})();
