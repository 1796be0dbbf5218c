/*
 * Connects a web app running in a Vuplex webview to the host's Synapse API over the webview's
 * string message channel. The embedded JavaScript installs window.synapse in the page. Each API
 * call there becomes a JSON request {id, method, params}, and the returned promise is settled by
 * the reply carrying the same id. On the C# side, each emitted message is parsed, passed to
 * SynapseHostApi.Invoke, and answered with {id, ok, result} or {id, ok:false, error}. Messages the
 * host sends unprompted go through SendEvent, which the host API receives as a callback at
 * construction; the page routes those by their type field instead of by id.
 */
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Vuplex.WebView;

namespace SymeVex.SynapseApps
{
    /// <summary>
    /// Owns only its subscription to the webview's MessageEmitted event; the webview is passed in
    /// and is not disposed here. Replies and events share one channel: the page treats any message
    /// with a known type as an event and anything else as a reply looked up by id. Error replies
    /// always carry the four keys code, message, method and hint, which the script's
    /// createSynapseError reads back into err.synapse. Render, control and surface handles on the
    /// page are plain copies of reply objects whose added methods send further requests keyed by
    /// that object's id.
    /// </summary>
    public sealed class SynapseAppBridge : System.IDisposable
    {
        /// <summary>
        /// Page-side half of the protocol, kept as one string so it can be run inside the webview;
        /// the leading window.synapse check makes repeated runs do nothing. Requests get string ids
        /// from a rising counter and wait in the pending map, queued until window.vuplex exists.
        /// Messages with a type (surface.pointer, render.player.end, control.update, app.restore,
        /// midi.learn, midi.mapped) go to registered handlers and are re-raised as synapse:* DOM
        /// events. Attached surfaces are re-measured on resize, scroll, mutation and intersection
        /// changes, and surface.update is sent only when the rounded layout key changes, each push
        /// stamped with a rising version.
        /// </summary>
        public const string BootstrapScript = @"
(function() {
  if (window.synapse) return;

  const pending = {};
  const surfaceBindings = {};
  const surfacePointerHandlers = {};
  const controlChangeHandlers = {};
  // C2: render.player.end events (loop point / final end reached), dispatched to per-player handlers
  // registered via playerHandle.onEnd(fn), keyed by playerId (mirrors surfacePointerHandlers).
  const playerEndHandlers = {};
  // M9 app-state restore: the host emits an 'app.restore' event once, after app.ready(), when the
  // project was reopened with saved state. The app registers a handler via synapse.app.onRestore(fn).
  // If the event arrives BEFORE a handler is registered (common — restore fires the instant ready()
  // resolves, and the app may register onRestore afterward), cache it and deliver on registration so
  // the app can never miss it due to ordering.
  const restoreHandlers = [];
  let cachedRestoreState;
  let hasCachedRestore = false;
  let seq = 1;
  // Process-wide monotonic version stamped on every surface layout push so the host can drop stale,
  // out-of-order updates (see attachSurface sync / SynapseAppWindow.ApplySurfaceLayout).
  let surfaceLayoutVersion = 0;

  // window.synapse is published before window.vuplex exists in some load orders (PageLoadScripts can
  // run first), and the template SDK calls app.ping() as soon as it sees window.synapse — so requests
  // made before 'vuplexready' must be queued, not posted (a direct postMessage would TypeError and
  // fail the first boot). init() flushes the queue once the bridge object exists.
  const preInitQueue = [];
  function post(json) {
    if (window.vuplex) {
      window.vuplex.postMessage(json);
    } else {
      preInitQueue.push(json);
    }
  }

  function send(method, params) {
    return new Promise((resolve, reject) => {
      const id = String(seq++);
      pending[id] = { resolve, reject, method };
      post(JSON.stringify({ id, method, params: params || {} }));
    });
  }

  // Builds a readable one-line rejection message from a structured {code, message, method, hint}
  // error (see Bridge/SynapseAppError.cs), and attaches the full object as err.synapse so an app (or
  // a human/AI reading a stack trace) can inspect code/hint programmatically without re-parsing the
  // message string.
  function createSynapseError(method, error) {
    error = error || {};
    const code = error.code || 'internal';
    const message = error.message || 'Synapse request failed';
    const parts = [`synapse ${method || error.method || '?'} failed [${code}]: ${message}`];
    if (error.hint) parts.push(`hint: ${error.hint}`);
    const err = new Error(parts.join(' - '));
    err.synapse = {
      code,
      message,
      method: error.method || method,
      hint: error.hint || null
    };
    return err;
  }

  function handleMessage(event) {
    let message = event.data;
    if (typeof message === 'string') {
      try { message = JSON.parse(message); } catch (_) { return; }
    }

    if (message && message.type === 'surface.pointer') {
      const handlers = surfacePointerHandlers[message.surfaceId] || [];
      for (const handler of handlers) {
        try { handler(message.event); } catch (error) { console.error(error); }
      }
      window.dispatchEvent(new CustomEvent('synapse:surface-pointer', { detail: message }));
      return;
    }

    if (message && message.type === 'render.player.end') {
      const handlers = playerEndHandlers[message.playerId] || [];
      for (const handler of handlers) {
        try { handler({ playerId: message.playerId, kind: message.kind }); } catch (error) { console.error(error); }
      }
      window.dispatchEvent(new CustomEvent('synapse:render-player-end', { detail: message }));
      return;
    }

    if (message && message.type === 'control.update') {
      const handlers = controlChangeHandlers[message.controlId] || [];
      for (const handler of handlers) {
        try { handler(message.value, message.control); } catch (error) { console.error(error); }
      }
      window.dispatchEvent(new CustomEvent('synapse:control-update', { detail: message }));
      return;
    }

    if (message && message.type === 'app.restore') {
      deliverRestore(message.state);
      window.dispatchEvent(new CustomEvent('synapse:app-restore', { detail: message }));
      return;
    }

    if (message && message.type === 'midi.learn') {
      midiLearn.active = !!message.active;
      midiLearn.selected = message.selectedTargetId || null;
      midiLearnSynced = true;
      syncMidiLearnLayer();
      window.dispatchEvent(new CustomEvent('synapse:midi-learn', { detail: message }));
      return;
    }

    if (message && message.type === 'midi.mapped') {
      for (const id of Object.keys(midiAnchors)) {
        const entry = midiAnchors[id];
        if (entry.targetId !== message.targetId) continue;
        if (message.removed) {
          entry.signals = (entry.signals || []).filter(s => s !== message.signal);
        } else if ((entry.signals || []).indexOf(message.signal) < 0) {
          entry.signals = (entry.signals || []).concat([message.signal]);
        }
      }
      updateMidiBadges();
      window.dispatchEvent(new CustomEvent('synapse:midi-mapped', { detail: message }));
      return;
    }

    if (!message || !message.id || !pending[message.id]) return;

    const request = pending[message.id];
    delete pending[message.id];

    if (message.ok) request.resolve(message.result);
    else request.reject(createSynapseError(request.method, message.error));
  }

  function init() {
    window.vuplex.addEventListener('message', handleMessage);
    // Flush requests queued before the bridge existed (their pending entries are already
    // registered, so responses resolve the original promises as usual).
    while (preInitQueue.length) {
      window.vuplex.postMessage(preInitQueue.shift());
    }
  }

  function createId(prefix) {
    return prefix + ':' + Math.random().toString(36).slice(2) + Date.now().toString(36);
  }

  // M9: deliver a restore payload to every registered handler, and cache it so a handler registered
  // later still receives it exactly once.
  function deliverRestore(state) {
    cachedRestoreState = state;
    hasCachedRestore = true;
    for (const handler of restoreHandlers.slice()) {
      try { handler(state); } catch (error) { console.error(error); }
    }
  }

  // synapse.app.onRestore(fn): register a handler for saved app state after a project round-trip. If
  // the restore event already fired, the handler is invoked immediately with the cached state. Returns
  // an unsubscribe function.
  function onRestore(handler) {
    if (typeof handler !== 'function') return function () {};
    restoreHandlers.push(handler);
    if (hasCachedRestore) {
      try { handler(cachedRestoreState); } catch (error) { console.error(error); }
    }
    return function () {
      const index = restoreHandlers.indexOf(handler);
      if (index >= 0) restoreHandlers.splice(index, 1);
    };
  }

  function intersect(a, b) {
    const left = Math.max(a.left, b.left);
    const top = Math.max(a.top, b.top);
    const right = Math.min(a.right, b.right);
    const bottom = Math.min(a.bottom, b.bottom);
    return {
      left,
      top,
      right,
      bottom,
      width: Math.max(0, right - left),
      height: Math.max(0, bottom - top)
    };
  }

  function readClipRect(element, rect) {
    let clip = {
      left: 0,
      top: 0,
      right: window.innerWidth,
      bottom: window.innerHeight,
      width: window.innerWidth,
      height: window.innerHeight
    };

    for (let parent = element.parentElement; parent; parent = parent.parentElement) {
      const style = window.getComputedStyle(parent);
      const clipsX = style.overflowX !== 'visible' && style.overflowX !== 'clip' ? true : style.overflowX === 'clip';
      const clipsY = style.overflowY !== 'visible' && style.overflowY !== 'clip' ? true : style.overflowY === 'clip';
      if (!clipsX && !clipsY) continue;

      const parentRect = parent.getBoundingClientRect();
      clip = intersect(clip, {
        left: clipsX ? parentRect.left : clip.left,
        top: clipsY ? parentRect.top : clip.top,
        right: clipsX ? parentRect.right : clip.right,
        bottom: clipsY ? parentRect.bottom : clip.bottom
      });
    }

    return intersect(clip, {
      left: rect.left,
      top: rect.top,
      right: rect.right,
      bottom: rect.bottom
    });
  }

  function readDomOrder(element) {
    const walker = document.createTreeWalker(document.documentElement, NodeFilter.SHOW_ELEMENT);
    let index = 0;
    let current = walker.currentNode;
    while (current) {
      if (current === element) return index;
      current = walker.nextNode();
      index++;
    }
    return index;
  }

  function readZOrder(element, style) {
    const parsedZIndex = Number.parseInt(style.zIndex, 10);
    const zIndex = Number.isFinite(parsedZIndex) ? parsedZIndex : 0;
    return zIndex * 1000000 + readDomOrder(element);
  }

  function readSurfaceTarget(target, options) {
    const element = typeof target === 'string' ? document.querySelector(target) : target;
    if (!element) throw new Error('Surface target not found');

    const rect = element.getBoundingClientRect();
    const clipRect = readClipRect(element, rect);
    const style = window.getComputedStyle(element);
    return Object.assign({}, options || {}, {
      surfaceId: (options && (options.surfaceId || options.previewId)) || element.dataset.synapseSurface || null,
      type: (options && options.type) || element.dataset.synapseSurfaceType || 'layer-preview',
      pointer: (options && options.pointer) || element.dataset.synapsePointer || 'web',
      zOrder: readZOrder(element, style),
      rect: {
        x: rect.left,
        y: rect.top,
        width: rect.width,
        height: rect.height
      },
      clipRect: {
        x: clipRect.left,
        y: clipRect.top,
        width: clipRect.width,
        height: clipRect.height
      },
      viewport: {
        width: window.innerWidth,
        height: window.innerHeight,
        devicePixelRatio: window.devicePixelRatio || 1
      },
      visible: clipRect.width > 0 && clipRect.height > 0 && style.visibility !== 'hidden' && style.display !== 'none'
    });
  }

  function layoutKey(payload) {
    const r = payload.rect;
    const c = payload.clipRect;
    const v = payload.viewport;
    return [
      Math.round(r.x), Math.round(r.y), Math.round(r.width), Math.round(r.height),
      Math.round(c.x), Math.round(c.y), Math.round(c.width), Math.round(c.height),
      Math.round(v.width), Math.round(v.height), payload.visible ? 1 : 0,
      payload.layerId || '', payload.type || '', payload.pointer || '', payload.zOrder || 0
    ].join('|');
  }

  function attachSurface(target, options) {
    options = Object.assign({}, options || {});
    const element = typeof target === 'string' ? document.querySelector(target) : target;
    if (!element) throw new Error('Surface target not found');

    const surfaceId = options.surfaceId || options.previewId || element.dataset.synapseSurface || createId('surface');
    options.surfaceId = surfaceId;
    element.dataset.synapseSurface = surfaceId;

    if (surfaceBindings[surfaceId]) {
      surfaceBindings[surfaceId].dispose();
      delete surfaceBindings[surfaceId];
    }

    let disposed = false;
    let dirty = true;
    let lastKey = '';
    let observer = null;
    let mutationObserver = null;
    let intersectionObserver = null;
    let raf = 0;
    let flushScheduled = false;

    const sync = (method) => {
      if (!element.isConnected) {
        return detach();
      }

      const payload = readSurfaceTarget(element, options);
      const key = layoutKey(payload);
      if (method === 'surface.update' && key === lastKey) {
        return Promise.resolve(surfaceBindings[surfaceId] && surfaceBindings[surfaceId].handle);
      }

      lastKey = key;
      // Monotonic, process-wide version so the host can drop a stale, out-of-order update (e.g. a
      // throttled webview flushing an old layout after a fresher one already landed).
      payload.version = ++surfaceLayoutVersion;
      return send(method, payload).then(handle => {
        if (surfaceBindings[surfaceId]) surfaceBindings[surfaceId].handle = handle;
        return handle;
      });
    };

    // Flush any pending layout immediately (microtask-coalesced): observer/scroll callbacks can fire in
    // bursts, so we mark dirty and schedule a single flush on the microtask queue rather than waiting
    // for the next rAF tick. This keeps overlays glued to the page even when rAF is throttled (hidden
    // tab / offscreen), which the plain rAF loop could not.
    const flush = () => {
      if (disposed) return;
      if (!element.isConnected) {
        detach().catch(console.warn);
        return;
      }
      sync('surface.update').catch(console.warn);
    };

    const markDirty = () => {
      dirty = true;
      if (flushScheduled) return;
      flushScheduled = true;
      Promise.resolve().then(() => {
        flushScheduled = false;
        if (dirty) {
          dirty = false;
          flush();
        }
      });
    };

    const tick = () => {
      if (disposed) return;
      if (!element.isConnected) {
        detach().catch(console.warn);
        return;
      }

      if (dirty) {
        dirty = false;
        sync('surface.update').catch(console.warn);
      }
      raf = window.requestAnimationFrame(tick);
    };

    if (window.ResizeObserver) {
      observer = new ResizeObserver(markDirty);
      observer.observe(element);
    }

    if (window.MutationObserver) {
      mutationObserver = new MutationObserver(markDirty);
      mutationObserver.observe(document.documentElement, { attributes: true, childList: true, subtree: true });
    }

    // A hidden->visible transition (or the webview being un-throttled) can leave the host showing a
    // stale overlay because no resize/mutation fired while hidden. Re-push on any intersection change so
    // becoming visible re-sends the current layout.
    if (window.IntersectionObserver) {
      intersectionObserver = new IntersectionObserver(markDirty);
      intersectionObserver.observe(element);
    }

    window.addEventListener('resize', markDirty);
    window.addEventListener('scroll', markDirty, true);

    const dispose = () => {
      disposed = true;
      if (observer) observer.disconnect();
      if (mutationObserver) mutationObserver.disconnect();
      if (intersectionObserver) intersectionObserver.disconnect();
      window.removeEventListener('resize', markDirty);
      window.removeEventListener('scroll', markDirty, true);
      if (raf) window.cancelAnimationFrame(raf);
    };

    const detach = () => {
      dispose();
      delete surfaceBindings[surfaceId];
      return send('surface.detach', { surfaceId });
    };

    surfaceBindings[surfaceId] = { dispose, detach, handle: null };
    raf = window.requestAnimationFrame(tick);

    return sync('surface.attach').then(handle => {
      handle.detach = detach;
      surfaceBindings[surfaceId].handle = handle;
      return handle;
    });
  }

  // ---- MIDI learn UI (in-page) ------------------------------------------------------------------
  // bindings.midi({anchor: '#selector' | Element}) makes the page itself render the MIDI-learn UI
  // over that control — pixel-perfect by construction, since the page knows its own rects (the host
  // never maps page coordinates). The host forwards learn-mode state as midi.learn / midi.mapped
  // events and takes selections back through bindings.midiSelect. While learn mode is active a
  // fixed, pointer-transparent layer holds one clickable overlay per anchored binding, repositioned
  // per animation frame (learn mode is transient, so the rAF loop only runs while it is on).
  const midiAnchors = {};                        // bindingId -> {element, targetId, signals, overlay?, badge?}
  const midiLearn = { active: false, selected: null };
  let midiLearnSynced = false;
  let midiLearnLayer = null;
  let midiLearnRaf = 0;

  function armMidiBinding(options) {
    options = Object.assign({}, options || {});
    const target = options.anchor;
    let element = null;
    if (typeof target === 'string') {
      element = document.querySelector(target);
      if (!element) throw new Error('MIDI anchor element not found: ' + target);
    } else if (target && typeof target.getBoundingClientRect === 'function') {
      element = target;
    }

    // The host only needs to know the page owns the learn visuals for this binding.
    options.anchor = !!element;
    return send('bindings.midi', options).then(handle => {
      if (element) {
        const existing = midiAnchors[handle.id];
        midiAnchors[handle.id] = {
          element,
          targetId: handle.targetId,
          signals: handle.signals || [],
          badge: existing ? existing.badge : null
        };
        syncMidiLearnState();
        syncMidiLearnLayer();
        updateMidiBadges();
      }
      return handle;
    });
  }

  // One-time pull so a page that arms its first binding AFTER the user entered learn mode still
  // shows overlays immediately; live changes arrive as midi.learn events.
  function syncMidiLearnState() {
    if (midiLearnSynced) return;
    midiLearnSynced = true;
    send('bindings.midiState').then(state => {
      midiLearn.active = !!state.learnMode;
      midiLearn.selected = state.selectedTargetId || null;
      syncMidiLearnLayer();
    }).catch(() => { midiLearnSynced = false; });
  }

  function syncMidiLearnLayer() {
    const wantsLayer = midiLearn.active && Object.keys(midiAnchors).length > 0;
    if (!wantsLayer) {
      if (midiLearnLayer) { midiLearnLayer.remove(); midiLearnLayer = null; }
      if (midiLearnRaf) { window.cancelAnimationFrame(midiLearnRaf); midiLearnRaf = 0; }
      for (const id of Object.keys(midiAnchors)) midiAnchors[id].overlay = null;
      return;
    }

    if (!midiLearnLayer) {
      midiLearnLayer = document.createElement('div');
      midiLearnLayer.style.cssText =
        'position:fixed;left:0;top:0;right:0;bottom:0;z-index:2147483647;pointer-events:none;';
      document.documentElement.appendChild(midiLearnLayer);
    }

    midiLearnLayer.textContent = '';
    for (const id of Object.keys(midiAnchors)) {
      const entry = midiAnchors[id];
      if (!entry.element.isConnected) { delete midiAnchors[id]; continue; }
      const overlay = document.createElement('div');
      overlay.style.cssText =
        'position:absolute;pointer-events:auto;cursor:pointer;border-radius:4px;box-sizing:border-box;';
      overlay.addEventListener('click', (evt) => {
        evt.stopPropagation();
        send('bindings.midiSelect', { id }).catch(console.warn);
      });
      entry.overlay = overlay;
      midiLearnLayer.appendChild(overlay);
    }

    positionMidiLearnOverlays();
    if (!midiLearnRaf) midiLearnRaf = window.requestAnimationFrame(midiLearnTick);
  }

  function positionMidiLearnOverlays() {
    for (const id of Object.keys(midiAnchors)) {
      const entry = midiAnchors[id];
      if (!entry.overlay) continue;
      if (!entry.element.isConnected) { entry.overlay.remove(); delete midiAnchors[id]; continue; }
      const rect = entry.element.getBoundingClientRect();
      const selected = midiLearn.selected && midiLearn.selected === entry.targetId;
      entry.overlay.style.left = (rect.left - 3) + 'px';
      entry.overlay.style.top = (rect.top - 3) + 'px';
      entry.overlay.style.width = Math.max(1, rect.width + 6) + 'px';
      entry.overlay.style.height = Math.max(1, rect.height + 6) + 'px';
      // Native MidiAssignOverlay colors: blue = selectable, red = selected.
      entry.overlay.style.background = selected ? 'rgba(230,51,51,0.55)' : 'rgba(51,102,230,0.55)';
      entry.overlay.style.border = '1.5px solid ' + (selected ? 'rgb(230,51,51)' : 'rgb(51,102,230)');
      entry.overlay.style.display = rect.width > 0 && rect.height > 0 ? 'block' : 'none';
    }
  }

  function midiLearnTick() {
    if (!midiLearn.active || !midiLearnLayer) { midiLearnRaf = 0; return; }
    positionMidiLearnOverlays();
    midiLearnRaf = window.requestAnimationFrame(midiLearnTick);
  }

  // ---- MIDI badge (optional, always-visible affordance) ------------------------------------------
  // synapse.bindings.badge(handle | bindingId, host?) — a small chip that shows 'MIDI' (unmapped) or
  // the learned signal ('CC 7 ch1'); clicking it in learn mode selects the binding, same as the
  // overlay. Apps that place it are visibly MIDI-capable without entering learn mode.
  function formatMidiSignal(signal) {
    const parts = String(signal).split(':');
    if (parts[0] === 'midi' && parts.length >= 4) {
      return (parts[1] === 'cc' ? 'CC ' : 'Note ') + parts[3] + ' ch' + (Number(parts[2]) + 1);
    }
    if (parts[0] === 'key') return 'KEY';
    if (parts[0] === 'osc') return 'OSC';
    return String(signal);
  }

  function updateMidiBadges() {
    for (const id of Object.keys(midiAnchors)) {
      const entry = midiAnchors[id];
      if (!entry.badge) continue;
      const mapped = entry.signals && entry.signals.length > 0;
      entry.badge.textContent = mapped ? formatMidiSignal(entry.signals[0]) : 'MIDI';
      entry.badge.style.background = mapped ? 'rgba(29,158,117,0.18)' : 'rgba(51,102,230,0.16)';
      entry.badge.style.color = mapped ? 'rgb(93,202,165)' : 'rgb(133,183,235)';
      entry.badge.style.borderColor = mapped ? 'rgba(29,158,117,0.5)' : 'rgba(51,102,230,0.45)';
    }
  }

  function createMidiBadge(handleOrId, host) {
    const id = handleOrId && handleOrId.id ? handleOrId.id : handleOrId;
    const entry = midiAnchors[id];
    if (!entry) throw new Error('No anchored MIDI binding with id: ' + id);

    if (entry.badge) entry.badge.remove();
    const badge = document.createElement('span');
    badge.style.cssText =
      'display:inline-block;font-size:10px;line-height:1.7;padding:0 6px;border-radius:3px;' +
      'border:1px solid;cursor:pointer;vertical-align:middle;user-select:none;font-family:sans-serif;';
    badge.addEventListener('click', (evt) => {
      evt.stopPropagation();
      send('bindings.midiSelect', { id }).catch(console.warn);
    });

    const hostEl = typeof host === 'string' ? document.querySelector(host) : host;
    (hostEl || entry.element.parentElement || document.body).appendChild(badge);
    entry.badge = badge;
    updateMidiBadges();
    return badge;
  }

  function createControlHandle(control) {
    const handle = Object.assign({}, control);
    handle.setValue = (value) => send('controls.setValue', {
      controlId: handle.id,
      value,
      origin: 'web'
    }).then(updated => {
      Object.assign(handle, updated);
      return updated;
    });
    handle.onChange = (handler) => {
      if (!controlChangeHandlers[handle.id]) controlChangeHandlers[handle.id] = [];
      const wrappedHandler = (value, updated) => {
        Object.assign(handle, updated || { value });
        handler(value, updated);
      };
      controlChangeHandlers[handle.id].push(wrappedHandler);
      return () => {
        const handlers = controlChangeHandlers[handle.id] || [];
        const index = handlers.indexOf(wrappedHandler);
        if (index >= 0) handlers.splice(index, 1);
      };
    };
    return handle;
  }

  function addControlChangeHandler(controlId, handler) {
    if (!controlChangeHandlers[controlId]) controlChangeHandlers[controlId] = [];
    controlChangeHandlers[controlId].push(handler);
    return () => {
      const handlers = controlChangeHandlers[controlId] || [];
      const index = handlers.indexOf(handler);
      if (index >= 0) handlers.splice(index, 1);
    };
  }

  function createRenderPlayerHandle(player) {
    const handle = Object.assign({}, player);
    handle.load = (assetId) => send('render.player.load', {
      playerId: handle.id,
      assetId
    }).then(updated => {
      Object.assign(handle, updated);
      return handle;
    });
    // C2 playback controls. play/pause/seek/setRate/setLoop/status resolve to a status object
    // { playerId, playing, position, duration, rate, loop, muted, path, type }. Audio is MUTED by
    // default; seek position is normalized 0..1; setLoop is simple looping only (no beat sync).
    handle.play = () => send('render.player.play', { playerId: handle.id });
    handle.pause = () => send('render.player.pause', { playerId: handle.id });
    handle.seek = (position) => send('render.player.seek', { playerId: handle.id, position });
    handle.setRate = (rate) => send('render.player.setRate', { playerId: handle.id, rate });
    handle.setLoop = (loop) => send('render.player.setLoop', { playerId: handle.id, loop });
    handle.status = () => send('render.player.status', { playerId: handle.id });
    // onEnd(handler): fires with { playerId, kind: 'loop' | 'end' } when playback reaches the loop
    // point / final end. Returns an unsubscribe function. Client-side dispatch keyed by playerId.
    handle.onEnd = (handler) => {
      if (!playerEndHandlers[handle.id]) playerEndHandlers[handle.id] = [];
      playerEndHandlers[handle.id].push(handler);
      return () => {
        const handlers = playerEndHandlers[handle.id] || [];
        const index = handlers.indexOf(handler);
        if (index >= 0) handlers.splice(index, 1);
      };
    };
    return handle;
  }

  function createRenderMixerHandle(mixer) {
    const handle = Object.assign({}, mixer);
    handle.setValue = (value) => send('render.mixer.setValue', {
      mixerId: handle.id,
      value
    }).then(updated => {
      Object.assign(handle, updated);
      return handle;
    });
    // Host-side binding sugar addressed at this mixer's mix parameter ({moduleId, path:'mixValue'}).
    // The richer `.value.set/get/bindMidi/...` value handle lives in the SDK layer (synapse-sdk.js);
    // on the raw bridge handle the bind methods sit directly on the handle to avoid clashing with the
    // numeric `.value` field the JSON result carries.
    const target = { moduleId: handle.moduleId, path: 'mixValue' };
    handle.bindMidi = (options) => send('bindings.midi', Object.assign({ target }, options || {}));
    handle.lfo = (options) => send('bindings.lfo', Object.assign({ target }, options || {}));
    handle.follow = (options) => send('bindings.follow', Object.assign({ target }, options || {}));
    handle.unbind = (id) => send('bindings.remove', { id });
    return handle;
  }

  function createRenderLayerHandle(layer) {
    // C4 offscreen layer handle. output (textureId) → mixer inputs / FxChain / output.publish /
    // surface.attach; moduleId is the bindings target (e.g. { moduleId: bg.moduleId, path: 'opacity' }).
    // The layer is texture-only and blend-free; it never appears in layers.list or on screen.
    const handle = Object.assign({}, layer);
    handle.play = (assetId) => send('render.layer.play', {
      layerId: handle.id,
      assetId
    }).then(updated => {
      Object.assign(handle, updated);
      return handle;
    });
    // Partial updates; each resolves to a status object
    // { layerId, moduleId, opacity, rotationZ, position:{x,y}, scale:{x,y}, width, height, output }.
    handle.setOpacity = (v) => send('render.layer.set', { layerId: handle.id, opacity: v });
    handle.setRotationZ = (v) => send('render.layer.set', { layerId: handle.id, rotationZ: v });
    handle.setPosition = (position) => send('render.layer.set', { layerId: handle.id, position });
    handle.setScale = (scale) => send('render.layer.set', { layerId: handle.id, scale });
    handle.status = () => send('render.layer.status', { layerId: handle.id });
    return handle;
  }

  function createRenderStackHandle(stack) {
    // C5 MixerN handle. output (textureId) → mixer inputs / FxChain / output.publish / surface.attach.
    // Composites up to 8 sources bottom-up (inputs[0] = bottom). setInput(index, {...}) does a partial
    // per-slot update; moduleId is the bindings target (e.g. { moduleId: stack.moduleId, path: 'opacity2' }).
    const handle = Object.assign({}, stack);
    handle.setInput = (index, options) => send('render.stack.setInput', Object.assign(
      { stackId: handle.id, index }, options || {}
    )).then(updated => {
      Object.assign(handle, updated);
      return handle;
    });
    return handle;
  }

  function createRenderTextHandle(text) {
    // C6 TextRender handle. output (textureId) → mixer/stack inputs / FxChain / output.publish /
    // surface.attach; renders a text string to a transparent RT (re-rendered only on change, not per
    // frame). moduleId is the bindings target (e.g. { moduleId: text.moduleId, path: 'fontSize' }).
    const handle = Object.assign({}, text);
    // Partial update: pass any of { text?, size?, color?:{r,g,b,a}?, align? }. Resolves to full text JSON.
    handle.set = (options) => send('render.text.set', Object.assign(
      { textId: handle.id }, options || {}
    )).then(updated => {
      Object.assign(handle, updated);
      return handle;
    });
    // Sugar for the common case of just changing the string.
    handle.setText = (t) => handle.set({ text: t });
    return handle;
  }

  function createRenderChainHandle(chain) {
    // C7 FxChain handle. output (textureId) → mixer/stack inputs / another chain's source / output.publish /
    // surface.attach. NOT a new renderer: it applies a series of the product's EXISTING FxShader effects to
    // the `source` texture, source → fx1 → fx2 → … → output. effects[] carries each effect's moduleId, so
    // an effect param is bindable via { moduleId: chain.effects[i].moduleId, ... } (or set() below). The
    // chain STRUCTURE (which effects, order) is not update-in-place: re-call render.createChain with the
    // same id and a changed effects list to rebuild; same list → params re-applied, source rewired.
    const handle = Object.assign({}, chain);
    // set(index, params): update ONE effect's shader params (sugar over render.chain.set). params keys are
    // the effect's shader property names (e.g. { _Amount: 0.5 } or { _Color: {r,g,b,a} }) — see the
    // effect's modules.types() / NODE_CATALOG.md entry. Resolves to the full chain JSON.
    handle.set = (index, params) => send('render.chain.set', {
      chainId: handle.id, index, params: params || {}
    }).then(updated => {
      Object.assign(handle, updated);
      return handle;
    });
    return handle;
  }

  function createRenderShaderFxHandle(shaderFx) {
    // ShaderFx (Preview) handle. Runs ONE FxStudio effect bundle (fxconv output: binding.json +
    // .hlsl/.metal) on `source` via the native shader runtime. output (textureId) → mixer/stack
    // inputs / a chain's source / output.publish / surface.attach. The result's `params` array
    // carries the bundle's ui metadata (name/type/label/default/min/max/step) for building
    // parameter UI without re-reading the bundle. set({name: value}) updates params by their
    // binding.json field names (number / bool / [x,y,...] / {r,g,b,a}).
    const handle = Object.assign({}, shaderFx);
    handle.set = (params) => send('render.shaderfx.set', {
      shaderFxId: handle.id, params: params || {}
    }).then(updated => {
      Object.assign(handle, updated);
      return handle;
    });
    return handle;
  }

  function createRenderSessionHandle(session) {
    const handle = Object.assign({}, session);
    handle.createPlayer = (options) => send('render.createPlayer', Object.assign({}, options || {}, {
      sessionId: handle.id
    })).then(createRenderPlayerHandle);
    handle.createMixer = (options) => send('render.createMixer', Object.assign({}, options || {}, {
      sessionId: handle.id
    })).then(createRenderMixerHandle);
    handle.createStack = (options) => send('render.createStack', Object.assign({}, options || {}, {
      sessionId: handle.id
    })).then(createRenderStackHandle);
    handle.createText = (options) => send('render.createText', Object.assign({}, options || {}, {
      sessionId: handle.id
    })).then(createRenderTextHandle);
    handle.createChain = (options) => send('render.createChain', Object.assign({}, options || {}, {
      sessionId: handle.id
    })).then(createRenderChainHandle);
    handle.createShaderFx = (options) => send('render.createShaderFx', Object.assign({}, options || {}, {
      sessionId: handle.id
    })).then(createRenderShaderFxHandle);
    return handle;
  }

  if (window.vuplex) init();
  else window.addEventListener('vuplexready', init);

  window.synapse = {
    request: send,
    app: {
      ping: () => send('app.ping'),
      // Call once boot-time setup is done. Idempotent host-side (SynapseAppInstance.MarkReady); M4
      // uses this as the reload-settle signal (see SynapseAppRuntimeV0Spec.md risk #5). M9: when the
      // project was reopened with saved state, the host emits app.restore right after ready() resolves.
      ready: () => send('app.ready'),
      // M9: push the app's latest state to the host. It is saved WITH the project (not immediately);
      // keep calling it whenever your state changes. `state` is any JSON-serializable value.
      setState: (state) => send('app.setState', { state: state === undefined ? null : state }),
      // M9: register a handler for saved state delivered after a project round-trip. Fires once, after
      // app.ready(); if registered late it still receives the cached state immediately. Returns an
      // unsubscribe function.
      onRestore
    },
    layers: {
      list: () => send('layers.list'),
      selected: () => send('layers.selected'),
      setOpacity: (layerId, value) => send('layers.setOpacity', { layerId, value }),
      setRotation: (layerId, rotation) => send('layers.setRotation', { layerId, rotation }),
      setRotationZ: (layerId, z) => send('layers.setRotationZ', { layerId, z }),
      play: (layerId, assetId) => send('layers.play', { layerId, assetId }),
      createTextureSource: (layerId, options) => send('layers.createTextureSource', Object.assign({}, options || {}, { layerId }))
    },
    assets: {
      importPath: (path) => send('assets.importPath', { path }),
      download: (url) => send('assets.download', { url }),
      // Native OS file dialog (web file inputs cannot expose absolute paths to JS).
      pickFile: (options) => send('assets.pickFile', options || {})
    },
    render: {
      createSession: (options) => send('render.createSession', options || {}).then(createRenderSessionHandle),
      // Also callable directly with an explicit sessionId (the session handle's bound
      // createPlayer/createMixer are sugar over these). synapse-sdk.js app.mixer depends on this.
      createPlayer: (options) => send('render.createPlayer', options || {}).then(createRenderPlayerHandle),
      createMixer: (options) => send('render.createMixer', options || {}).then(createRenderMixerHandle),
      // C4 offscreen layer: session-independent, keyed get-or-create. Returns a handle with
      // play/setOpacity/setRotationZ/setPosition/setScale/status, exposing output + moduleId.
      createLayer: (options) => send('render.createLayer', options || {}).then(createRenderLayerHandle),
      // C5 MixerN: composite up to 8 sources bottom-up with per-slot opacity + blend mode. Keyed
      // get-or-create. Returns a handle with setInput(index, {source?, opacity?, blend?}), exposing
      // output + moduleId.
      createStack: (options) => send('render.createStack', options || {}).then(createRenderStackHandle),
      // C6 TextRender: render a text string to a transparent RT (re-rendered only on change). Keyed
      // get-or-create. Returns a handle with set({text?, size?, color?, align?}) + setText(t) sugar,
      // exposing output + moduleId. Bindable member paths: fontSize, colorR/colorG/colorB/colorA.
      createText: (options) => send('render.createText', options || {}).then(createRenderTextHandle),
      // C7 FxChain: apply a series of the product's EXISTING FxShader effects to a source texture,
      // source → fx1 → fx2 → … → output. Keyed get-or-create. Returns a handle with set(index, params)
      // to update one effect's shader params; exposes output + effects[] (each with its moduleId for
      // bindings). Same effects list on re-claim → reuse in place (params re-applied); CHANGED effects
      // list → the chain is torn down and rebuilt (structure is not update-in-place). Effect ids + their
      // param names come from modules.types() / NODE_CATALOG.md.
      createChain: (options) => send('render.createChain', options || {}).then(createRenderChainHandle),
      // ShaderFx (Preview): run ONE FxStudio effect bundle (fxconv output) on a source texture via
      // the native shader runtime. Keyed get-or-create; a re-claim whose bundle CONTENT changed
      // reloads the effect in place (module GUID + wiring survive). `bundle` is a directory
      // (containing binding.json) relative to the app folder, or absolute. Returns a handle with
      // set({name: value}) for param updates; exposes output + moduleId + the bundle's params
      // metadata. See SHADER_EFFECTS.md for the authoring workflow.
      createShaderFx: (options) => send('render.createShaderFx', options || {}).then(createRenderShaderFxHandle)
    },
    shader: {
      // ShaderFx (Preview): runtime GLSL → effect-bundle conversion via the bundled fxconv
      // converter (child process, fully offline). `frag` is mainImage-style GLSL source, `meta`
      // the .shader.json metadata object. Resolves { bundle, name } — pass `bundle` to
      // render.createShaderFx. Compile failures reject with the compiler's own output verbatim.
      fromGLSL: (frag, meta) => send('shader.fromGLSL', { frag, meta })
    },
    modules: {
      create: (definition) => send('modules.create', definition || {}),
      get: (moduleId) => send('modules.get', { moduleId }),
      set: (moduleId, path, value) => send('modules.set', { moduleId, path, value }),
      connect: (fromModuleId, fromPort, toModuleId, toPort) => send('modules.connect', {
        fromModuleId,
        fromPort,
        toModuleId,
        toPort
      }),
      list: () => send('modules.list'),
      // Full node-type catalog (id/title/category/ports/settable paths) — what modules.create
      // accepts and what modules.set / bindings can drive. Same data as templates/NODE_CATALOG.md.
      types: () => send('modules.types')
    },
    output: {
      publish: (options) => send('output.publish', options || {}),
      publishSyphon: (options) => send('output.publishSyphon', options || {}),
      publishSpout: (options) => send('output.publishSpout', options || {})
    },
    web: {
      createWindow: (options) => send('web.createWindow', options || {})
    },
    surface: {
      attach: attachSurface,
      update: (target, options) => send('surface.update', readSurfaceTarget(target, options || {})),
      onPointer: (surfaceId, handler) => {
        if (!surfacePointerHandlers[surfaceId]) surfacePointerHandlers[surfaceId] = [];
        surfacePointerHandlers[surfaceId].push(handler);
        return () => {
          const handlers = surfacePointerHandlers[surfaceId] || [];
          const index = handlers.indexOf(handler);
          if (index >= 0) handlers.splice(index, 1);
        };
      },
      detach: (surfaceId) => {
        const binding = surfaceBindings[surfaceId];
        if (binding) return binding.detach();
        return send('surface.detach', { surfaceId });
      }
    },
    controls: {
      // midi: true + an associated element auto-arms a MIDI-learn binding on the control, so the
      // app's own UI is NATURALLY a learn target — no separate bindings.midi call, no arm button.
      // The element comes from an `anchor` option (selector/Element) or a DOM node carrying
      // data-synapse-control='<id>'. midi: true WITHOUT an element stays registry metadata only
      // (arm explicitly via bindings.midi if you want the edge-chip fallback).
      register: (definition) => {
        definition = Object.assign({}, definition || {});
        const anchorOption = definition.anchor;
        delete definition.anchor; // client-side concern; the host registry stores no elements
        return send('controls.register', definition).then(control => {
          const handle = createControlHandle(control);
          if (definition.midi) {
            let element = null;
            if (typeof anchorOption === 'string') {
              element = document.querySelector(anchorOption);
            } else if (anchorOption && typeof anchorOption.getBoundingClientRect === 'function') {
              element = anchorOption;
            }
            if (!element) {
              element = document.querySelector('[data-synapse-control=\'' + control.id + '\']');
            }
            if (element) {
              armMidiBinding({
                id: 'midi:control:' + control.id,
                target: { controlId: control.id },
                min: definition.min,
                max: definition.max,
                anchor: element
              }).catch(console.warn);
            }
          }
          return handle;
        });
      },
      setValue: (controlId, value) => send('controls.setValue', { controlId, value, origin: 'web' }),
      list: () => send('controls.list'),
      onChange: addControlChangeHandler
    },
    // M8 host-side parameter bindings. These declare modulation that runs natively (MIDI/LFO/audio-
    // follow); JS never drives the value per frame. All keyed get-or-create on `id` (default derived
    // from the target). `target` is {moduleId, path} or {controlId}. See SYNAPSE_API.md.
    bindings: {
      // `anchor` (optional): a CSS selector or Element — the MIDI-learn UI is then rendered in-page
      // right on that control (no edge chip). See the MIDI learn UI section above.
      midi: (options) => armMidiBinding(options),
      lfo: (options) => send('bindings.lfo', options || {}),
      follow: (options) => send('bindings.follow', options || {}),
      remove: (id) => {
        const entry = midiAnchors[id];
        if (entry) {
          if (entry.overlay) entry.overlay.remove();
          if (entry.badge) entry.badge.remove();
          delete midiAnchors[id];
        }
        return send('bindings.remove', { id });
      },
      list: () => send('bindings.list'),
      // Always-visible MIDI chip for an anchored binding ('MIDI' -> 'CC 7 ch1' once learned).
      badge: createMidiBadge
    },
    preview: {
      attach: (target, options) => attachSurface(target, Object.assign({ type: 'layer-preview' }, options || {})),
      detach: (previewId) => window.synapse.surface.detach(previewId)
    },
    // M9 per-app key-value storage, persisted OUTSIDE any project (presets, caches). Values survive
    // Start/Stop/Reload and are shared across projects. Distinct from app.setState (which saves WITH the
    // project). See SYNAPSE_API.md.
    storage: {
      get: (key) => send('storage.get', { key }),
      set: (key, value) => send('storage.set', { key, value: value === undefined ? null : value }),
      delete: (key) => send('storage.delete', { key }),
      list: () => send('storage.list')
    }
  };
})();";

        /// <summary>
        /// Message channel to the page: requests arrive through its MessageEmitted event, and
        /// replies and events leave through PostMessage, both as compact JSON strings. On the page
        /// the script receives them through its window.vuplex 'message' listener. The view can
        /// report itself disposed at any time, so every send checks IsDisposed before posting.
        /// </summary>
        private readonly IWebView webView;
        /// <summary>
        /// Does the real work for every method name. It is built in the constructor with SendEvent
        /// as its outgoing-event callback, so anything the host API pushes reaches the page through
        /// this same view.
        /// </summary>
        private readonly SynapseHostApi hostApi;
        /// <summary>
        /// Optional app instance, passed on to SynapseHostApi as given. When null, structured API
        /// errors are not written to any app log, though they are still sent back to the page.
        /// </summary>
        private readonly SynapseAppInstance instance;
        /// <summary>
        /// Optional trace sink for raw incoming messages, method names, replies and events. Null
        /// turns tracing off, because every use goes through ?.Invoke.
        /// </summary>
        private readonly System.Action<string> debugLog;

        /// <summary>
        /// The surface host is not kept by the bridge; it only goes to SynapseHostApi. Because the
        /// event subscription happens last, hostApi already exists when the first page message is
        /// handled.
        /// </summary>
        public SynapseAppBridge(
            IWebView webView,
            ISynapseSurfaceHost surfaceHost,
            SynapseAppInstance instance = null,
            System.Action<string> debugLog = null)
        {
            // Stored before subscribing because OnMessageEmitted, SendEvent and SendResponse all
            // read it.
            this.webView = webView;
            // Kept both for LogStructuredError and for the host API built two lines below.
            this.instance = instance;
            this.debugLog = debugLog;
            // SendEvent is passed as a method group bound to this bridge, so host-side events go
            // to this bridge's webview. hostApi must exist before the subscription on the next
            // line, since the first emitted message calls hostApi.Invoke.
            hostApi = new SynapseHostApi(surfaceHost, instance, SendEvent);
            // From here on, every page message starts an independent asynchronous request. Dispose
            // must remove this same handler to stop that.
            this.webView.MessageEmitted += OnMessageEmitted;
        }

        /// <summary>
        /// Only detaches the message handler; a second call does nothing more, since removing an
        /// absent handler has no effect. Requests already running in HandleRequestAsync are not
        /// cancelled. They may still post a reply if the view is alive, and their replies are
        /// skipped if it is disposed.
        /// </summary>
        public void Dispose()
        {
            // Same null tolerance as SendEvent and SendResponse.
            if (webView != null)
            {
                // Uses the same method group as the constructor, so the delegate compares equal
                // and is really removed.
                webView.MessageEmitted -= OnMessageEmitted;
            }
        }

        /// <summary>
        /// Lets host code call the same API the page uses, without going through the message
        /// channel or JSON text. A null parameter object becomes an empty JObject, matching the
        /// script's params || {} default, so SynapseHostApi sees the same shape either way. Unlike
        /// HandleRequestAsync, nothing here turns failures into error objects; they reach the
        /// caller through this call and its task.
        /// </summary>
        public UniTask<JToken> InvokeHostApiAsync(string method, JObject parameters)
        {
            // No id, reply or debug trace is involved on this path; the result goes straight back
            // to the C# caller.
            return hostApi.Invoke(method, parameters ?? new JObject());
        }

        /// <summary>
        /// Runs on the webview's event and returns at once. The request is handed off with Forget,
        /// so a slow API call never holds up the event and several requests can be in flight
        /// together. Their replies may come back out of order, which the script accepts because it
        /// matches each reply to its pending promise by id. Requests the page queued before
        /// window.vuplex existed arrive here in a burst, in their original order.
        /// </summary>
        private void OnMessageEmitted(object sender, EventArgs<string> eventArgs)
        {
            // Logged before parsing, so messages that later fail to parse still appear in the
            // trace.
            debugLog?.Invoke("bridge <= " + eventArgs.Value);
            // Forget discards the UniTaskVoid, so no caller can observe a failure from here; that
            // is why HandleRequestAsync catches every exception itself.
            HandleRequestAsync(eventArgs.Value).Forget();
        }

        /// <summary>
        /// Turns one raw JSON request into at most one reply. id and method live outside the try so
        /// the catch blocks can still address the reply and name the failing method. Example:
        /// {"id":"7","method":"layers.list"} with no params runs hostApi.Invoke("layers.list", {})
        /// and, on success, posts {"id":"7","ok":true,"result":...}, which resolves the page
        /// promise stored under "7".
        /// </summary>
        private async UniTaskVoid HandleRequestAsync(string rawMessage)
        {
            // Stays null if parsing fails, and SendResponse then skips the reply because no
            // pending promise can be addressed.
            string id = null;
            // Also null until read; an error reply then reports a null method, and the script
            // falls back to the method name it recorded when sending.
            string method = null;
            try
            {
                // A message that is not a JSON object throws here and lands in the general catch
                // as an internal error.
                JObject request = JObject.Parse(rawMessage);
                // The script always sends ids as strings made by String(seq++), such as "1" and
                // "2", and the reply must echo the same string for the page to find its promise.
                id = request.Value<string>("id");
                method = request.Value<string>("method");
                // Missing params, or params that are not an object (an array, say), become an
                // empty object, so the host API never receives null here.
                JObject parameters = request["params"] as JObject ?? new JObject();
                // Traced only after parsing succeeds, so this line marks a request that reached
                // dispatch; a missing method shows as "api " with nothing after it.
                debugLog?.Invoke("api " + method);

                // Awaited inside the try so exceptions raised asynchronously by the API are caught
                // below rather than lost with the forgotten task.
                JToken result = await hostApi.Invoke(method, parameters);
                // A null result is turned into JSON null by SendResponse, so a successful reply
                // always has a result key.
                SendResponse(id, true, result, null);
            }
            catch (SynapseAppApiException apiException)
            {
                // API exceptions carry their own code and hint, which pass through unchanged. This
                // catch must stay before the general one; otherwise those errors would be reported
                // with code internal and no hint.
                SynapseAppError error = new SynapseAppError
                {
                    Code = apiException.Code,
                    Message = apiException.Message,
                    Method = method,
                    Hint = apiException.Hint
                };
                // Written to the app log, when an instance exists, before the reply is attempted.
                // The failure is therefore recorded even if the view has gone and the reply is
                // dropped.
                LogStructuredError(error);
                // The reply carries the structured error so the page can read err.synapse.code and
                // err.synapse.hint without parsing the message text.
                SendResponse(id, false, null, error);
            }
            catch (System.Exception exception)
            {
                // Any other exception becomes code internal with the exception's message and no
                // hint. On the page it appears as 'synapse <method> failed [internal]: <message>'.
                SynapseAppError error = new SynapseAppError
                {
                    Code = "internal",
                    Message = exception.Message,
                    Method = method,
                    Hint = null
                };
                // Logged to the app the same way as API errors, so both kinds of failure look
                // alike in the app log.
                LogStructuredError(error);
                // Only unexpected exceptions reach the Unity console, and they include the full
                // exception text with its stack trace; API exceptions stay in the app log.
                UnityEngine.Debug.LogError($"[SynapseApp] Unhandled bridge error in '{method}': {exception}");
                SendResponse(id, false, null, error);
            }
        }

        /// <summary>
        /// Writes one warn-level line per failed request, with the four fields in a fixed order.
        /// String concatenation turns a null hint into an empty value after hint=.
        /// </summary>
        private void LogStructuredError(SynapseAppError error)
        {
            instance?.Log("warn", "[synapse error] method=" + error.Method + " code=" + error.Code
                                  + " message=" + error.Message + " hint=" + error.Hint);
        }

        /// <summary>
        /// Pushes a message to the page without a request. The script separates events from replies
        /// by a type field, so a payload needs a type such as control.update or app.restore to
        /// reach handlers; one with an id but no known type would be matched against pending
        /// requests. Once the view is null or disposed the call does nothing, and events sent after
        /// teardown are dropped.
        /// </summary>
        public void SendEvent(JToken payload)
        {
            if (webView == null || webView.IsDisposed)
            {
                return;
            }

            // Formatting.None keeps the message compact on one line. The page runs JSON.parse on
            // string data and ignores anything that fails to parse.
            webView.PostMessage(payload.ToString(Formatting.None));
            // Traced after posting, and only when a debug sink is set.
            debugLog?.Invoke($"bridge event => {payload}");
        }

        /// <summary>
        /// Builds the reply shape the script's handleMessage expects: id to find the pending
        /// promise, ok to choose between resolve and reject, then either result or error, never
        /// both.
        /// </summary>
        private void SendResponse(string id, bool ok, JToken result, SynapseAppError error)
        {
            // Without an id the page cannot match a reply, so nothing is posted. The same early
            // return covers a missing or disposed view, so no reply is ever posted into a dead
            // view.
            if (string.IsNullOrEmpty(id) || webView == null || webView.IsDisposed)
            {
                return;
            }

            // The ok flag decides the page side: truthy resolves with result, anything else
            // rejects through createSynapseError.
            JObject response = new JObject
            {
                ["id"] = id,
                ["ok"] = ok
            };
            if (ok)
            {
                // A null result becomes an explicit JSON null so the key is present, and the page
                // promise then resolves to null.
                response["result"] = result ?? JValue.CreateNull();
            }
            else
            {
                // Fallback used only if a failure reaches here without an error object; both catch
                // blocks above always pass one.
                SynapseAppError finalError = error ?? new SynapseAppError { Code = "internal", Message = "Unknown error" };
                // All four keys are written even when null. The script treats a missing code as
                // 'internal', a missing message as 'Synapse request failed' and a null hint as no
                // hint. Example: {code:"not_found", message:"x", method:"layers.play", hint:"h"}
                // becomes the page Error "synapse layers.play failed [not_found]: x - hint: h".
                response["error"] = new JObject
                {
                    ["code"] = finalError.Code,
                    ["message"] = finalError.Message,
                    ["method"] = finalError.Method,
                    ["hint"] = finalError.Hint
                };
            }

            // Replies travel on the same channel as events; having no type field is what sends
            // them to the page's pending-request lookup.
            webView.PostMessage(response.ToString(Formatting.None));
            // A success trace shows only the id, while a failure trace shows the id, code and
            // message of the error passed in.
            debugLog?.Invoke(ok ? "bridge => ok " + id : "bridge => error " + id + ": " + (error != null ? error.Code : null) + " " + (error != null ? error.Message : null));
        }
    }
}
