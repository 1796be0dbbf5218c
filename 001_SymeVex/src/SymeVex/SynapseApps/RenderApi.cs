/*
 * Exposes the render.* app API, which lets an app build a node graph of media players, offscreen
 * layers, crossfade and eight-slot stack mixers, text renderers, fx-shader chains and
 * bundle-loaded shader effects. Each create call asks ModuleFactory for a module and stores a
 * state object in a per-context dictionary. It publishes the module's output under a qualified
 * texture id, both as a texture provider and in RenderTextureSources, so later calls can wire that
 * id into another module's input. When the caller passes an id, a surviving keyed resource with
 * that key is reused instead of recreated, and its cached LastResult is returned. Setter and
 * status calls find the state by id, write clamped or validated values into module properties and
 * return fresh JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using GaltaLia;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SymeVex.Content;
using SymeVex.ModularSystemV2;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.Rendering;

namespace SymeVex.SynapseApps
{
    /// <summary>
    /// Holds no fields of its own. Every handler is static and keeps its state in the AppApiContext
    /// it receives, so one instance can serve any number of apps.
    /// </summary>
    public sealed class RenderApi : IAppApiGroup
    {
        public void Register(AppApiRegistry registry)
        {
            // Two handlers, LoadRenderPlayer and PlayRenderLayer, return UniTask<JToken>. All the
            // others return JToken synchronously, and the registry accepts both shapes under the
            // same Register call.
            registry.Register("render.createSession", CreateRenderSession);
            registry.Register("render.createPlayer", CreateRenderPlayer);
            registry.Register("render.player.load", LoadRenderPlayer);
            registry.Register("render.player.play", PlayRenderPlayer);
            registry.Register("render.player.pause", PauseRenderPlayer);
            registry.Register("render.player.seek", SeekRenderPlayer);
            registry.Register("render.player.setRate", SetRenderPlayerRate);
            registry.Register("render.player.setLoop", SetRenderPlayerLoop);
            registry.Register("render.player.status", GetRenderPlayerStatus);
            registry.Register("render.createMixer", CreateRenderMixer);
            registry.Register("render.mixer.setValue", SetRenderMixerValue);
            registry.Register("render.createStack", CreateRenderStack);
            registry.Register("render.stack.setInput", SetRenderStackInput);
            registry.Register("render.createText", CreateRenderText);
            registry.Register("render.text.set", SetRenderText);
            registry.Register("render.createChain", CreateRenderChain);
            registry.Register("render.chain.set", SetRenderChainParams);
            registry.Register("render.createShaderFx", CreateRenderShaderFx);
            registry.Register("render.shaderfx.set", SetRenderShaderFxParams);
            registry.Register("render.createLayer", CreateRenderLayer);
            registry.Register("render.layer.play", PlayRenderLayer);
            registry.Register("render.layer.set", SetRenderLayer);
            registry.Register("render.layer.status", GetRenderLayerStatus);
        }

        /// <summary>
        /// Creates nothing despite the method name: it resolves an existing session by "id" through
        /// FindRenderSession and returns that session's JSON. Any failure to resolve comes from
        /// FindRenderSession.
        /// </summary>
        private static JToken CreateRenderSession(AppApiContext context, JObject parameters)
        {
            var session = context.FindRenderSession(parameters.Value<string>("id"));
            return AppApiShared.ToRenderSessionJson(session);
        }

        /// <summary>
        /// The session is resolved first, so an unknown sessionId fails before the module-factory
        /// check. Every player id is prefixed with the session id, so equal requested ids in two
        /// sessions do not collide.
        /// </summary>
        private static JToken CreateRenderPlayer(AppApiContext context, JObject parameters)
        {
            var session = context.FindRenderSession(parameters.Value<string>("sessionId"));
            // Keyed re-exec replay: a surviving player keeps its native codec/texture
            // instead of being destroyed and recreated.
            if (ModuleFactory.instance == null || EdgeManager.instance == null)
            {
                throw new SynapseAppApiException("internal", "ModuleFactory or EdgeManager is not available");
            }

            // With requestedId "deck" in session "s1" the id becomes "s1:player:deck". Without
            // one, a Guid in "N" format (32 hex digits, no hyphens) makes the id unique on each
            // call.
            var requestedId = parameters.Value<string>("id");
            var id = string.IsNullOrEmpty(requestedId)
                ? $"{session.Id}:player:{Guid.NewGuid():N}"
                : $"{session.Id}:player:{requestedId}";
            // Only caller-named players get a key. Anonymous players can never be matched on a
            // later call and are always built fresh.
            var playerKey = string.IsNullOrEmpty(requestedId) ? null : id;
            if (playerKey != null)
            {
                var existing = context.GetKeyedModule(AppResourceKind.Module, playerKey);
                // Reuse needs both a RenderPlayer state and a live AppMediaPlayerModule on the
                // keyed resource. Anything else falls through and creates a new module.
                if (existing?.State is AppApiShared.RenderPlayer existingPlayer && existing.Module is AppMediaPlayerModule)
                {
                    context.RenderPlayers[id] = existingPlayer;
                    // Reclaim the provider closure over the surviving instance.
                    var texId = existingPlayer.OutputTextureId;
                    // The surviving player's texture id is reclaimed rather than registered again.
                    // A new closure over existingPlayer is installed, and its source entry is
                    // rebuilt so mixers and stacks can still wire it by id.
                    context.ReclaimTextureProvider(texId, () => existingPlayer.Module != null ? existingPlayer.Module.renderTextureOutput.RenderTexture : null);
                    context.RenderTextureSources[texId] = new AppApiShared.RenderTextureSource { Module = existingPlayer.Module, OutputPortName = "Render Texture" };
                    // Safe to repeat on reuse, because SubscribePlayerEndEvent returns at once
                    // when the surviving player already carries EndEventSubscribed.
                    SubscribePlayerEndEvent(context, existingPlayer);
                    // Returns the JSON cached when the player was first built, which can lag its
                    // current state. Fresh JSON is built only when no cache exists.
                    return existing.LastResult ?? AppApiShared.ToRenderPlayerJson(existingPlayer);
                }
            }
            // Each new player is placed 36 units right and 28 units down from the last one. With
            // two players already registered, the third lands at (40+72, 80+56) = (112, 136).
            var position = new Vector2(40 + context.RenderPlayers.Count * 36, 80 + context.RenderPlayers.Count * 28);
            AppMediaPlayerModule module;
            // Module creation runs inside a context scope that is disposed right after the factory
            // call. Every other module creation and wiring step in this class follows the same
            // pattern.
            using (context.EnterScope())
            {
                module = ModuleFactory.instance.CreateModule(typeof(AppMediaPlayerModule), position) as AppMediaPlayerModule;
            }
            if (module == null)
            {
                throw new SynapseAppApiException("internal", "Failed to create AppMediaPlayer module");
            }

            if (playerKey != null)
            {
                // Keyed modules get a chance to take a guid restored for that key before any state
                // captures module.moduleData.guidStr below. Running this after the RenderPlayer is
                // built would record a different guid.
                context.SeedModuleGuidIfRestored(playerKey, module);
            }
            module.UserLabel = "App " + (requestedId ?? "Player");
            var player = new AppApiShared.RenderPlayer
            {
                Id = id,
                SessionId = session.Id,
                Module = module,
                ModuleGuid = module.moduleData?.guidStr,
                OutputTextureId = context.QualifyTextureId(id + ":output"),
            };
            // Keyed modules are tracked and wrapped in a KeyedModuleResource whose State is this
            // player, so a later call with the same key can find it. Unkeyed modules only get a
            // plain module handle.
            if (playerKey != null)
            {
                context.TrackModuleHandle(module);
                context.Resources?.Register(new KeyedModuleResource(AppResourceKind.Module, playerKey, module) { State = player });
            }
            else
            {
                context.RegisterModuleHandle(module);
            }
            context.RenderPlayers[id] = player;
            // The provider resolves the texture each time it is asked and yields null once
            // player.Module is gone, instead of holding on to one RenderTexture.
            context.RegisterTextureProvider(player.OutputTextureId, () => player.Module != null ? player.Module.renderTextureOutput.RenderTexture : null);
            context.RenderTextureSources[player.OutputTextureId] = new AppApiShared.RenderTextureSource { Module = module, OutputPortName = "Render Texture" };
            SubscribePlayerEndEvent(context, player);
            var playerResult = AppApiShared.ToRenderPlayerJson(player);
            // Caches the creation result on the keyed resource, so a replay with the same key can
            // return it unchanged.
            if (playerKey != null && context.Resources != null && context.Resources.TryGet(AppResourceKind.Module, playerKey, out var registeredPlayer) && registeredPlayer is KeyedModuleResource keyedPlayer)
            {
                keyedPlayer.LastResult = playerResult;
            }
            return playerResult;
        }

        /// <summary>
        /// Needs a player id and an assetId already present in context.ImportedAssets. An empty
        /// assetId gives InvalidParams and an unknown one gives NotFound, and neither touches the
        /// player.
        /// </summary>
        private static async UniTask<JToken> LoadRenderPlayer(AppApiContext context, JObject parameters)
        {
            var player = context.FindRenderPlayer(parameters.Value<string>("playerId"));
            var assetId = parameters.Value<string>("assetId");
            if (string.IsNullOrEmpty(assetId))
            {
                throw SynapseAppApiException.InvalidParams("assetId is required");
            }
            if (!context.ImportedAssets.TryGetValue(assetId, out var asset))
            {
                throw SynapseAppApiException.NotFound("Asset not found: " + assetId);
            }

            // AssetId is recorded even when the module is gone. In that case no content is loaded,
            // yet the returned JSON still reflects the new asset id.
            player.AssetId = assetId;
            if (player.Module != null)
            {
                await player.Module.LoadContent(asset);
            }
            return AppApiShared.ToRenderPlayerJson(player);
        }

        /// <summary>
        /// Shared guard for the transport controls. It throws NotFound when the module or its
        /// ContentPlayer is missing, so play, pause, seek, rate and loop never act on a null
        /// player.
        /// </summary>
        private static ContentPlayer RequireContentPlayer(AppApiShared.RenderPlayer player)
        {
            var content = player.Module != null ? player.Module.ContentPlayer : null;
            if (content == null)
            {
                throw SynapseAppApiException.NotFound(
                    "Render player '" + player.Id + "' has no content player (module destroyed or not initialised)",
                    "recreate the player via render.createPlayer; note that controls called before render.player.load are accepted but no-op until media is loaded");
            }
            return content;
        }

        private static JToken PlayRenderPlayer(AppApiContext context, JObject parameters)
        {
            var player = context.FindRenderPlayer(parameters.Value<string>("playerId"));
            // Each transport call resolves the player, applies one ContentPlayer action and
            // answers with a full status snapshot from BuildPlayerStatus.
            RequireContentPlayer(player).Play();
            return BuildPlayerStatus(player);
        }

        private static JToken PauseRenderPlayer(AppApiContext context, JObject parameters)
        {
            var player = context.FindRenderPlayer(parameters.Value<string>("playerId"));
            RequireContentPlayer(player).Pause();
            return BuildPlayerStatus(player);
        }

        private static JToken SeekRenderPlayer(AppApiContext context, JObject parameters)
        {
            var player = context.FindRenderPlayer(parameters.Value<string>("playerId"));
            // The position is normalized and clamped before seeking: 1.5 seeks to 1 and -0.2 seeks
            // to 0. A missing value is rejected rather than defaulted.
            var position = parameters.Value<float?>("position");
            if (!position.HasValue)
            {
                throw SynapseAppApiException.InvalidParams("position is required", "Pass a normalized position in 0..1.");
            }
            RequireContentPlayer(player).SeekTo(Mathf.Clamp01(position.Value));
            return BuildPlayerStatus(player);
        }

        private static JToken SetRenderPlayerRate(AppApiContext context, JObject parameters)
        {
            var player = context.FindRenderPlayer(parameters.Value<string>("playerId"));
            // The rate is required but not range-checked here. Whatever float arrives is passed
            // straight to ContentPlayer.SetRate.
            var rate = parameters.Value<float?>("rate");
            if (!rate.HasValue)
            {
                throw SynapseAppApiException.InvalidParams("rate is required", "Pass a playback speed multiplier, e.g. 1.0 for normal speed.");
            }
            RequireContentPlayer(player).SetRate(rate.Value);
            return BuildPlayerStatus(player);
        }

        private static JToken SetRenderPlayerLoop(AppApiContext context, JObject parameters)
        {
            var player = context.FindRenderPlayer(parameters.Value<string>("playerId"));
            // A nullable bool is read, so a missing "loop" is told apart from false and rejected.
            var loop = parameters.Value<bool?>("loop");
            if (!loop.HasValue)
            {
                throw SynapseAppApiException.InvalidParams("loop is required", "Pass true to loop or false to play once. Simple looping only.");
            }
            RequireContentPlayer(player).SetLoop(loop.Value);
            return BuildPlayerStatus(player);
        }

        private static JToken GetRenderPlayerStatus(AppApiContext context, JObject parameters)
        {
            var player = context.FindRenderPlayer(parameters.Value<string>("playerId"));
            return BuildPlayerStatus(player);
        }

        /// <summary>
        /// Never throws for a missing ContentPlayer. In that case it reports a stopped placeholder
        /// (position 0, duration 0, rate 1, muted, type "none") and falls back to the module's
        /// mediaPath for "path" when the module still exists.
        /// </summary>
        private static JObject BuildPlayerStatus(AppApiShared.RenderPlayer player)
        {
            var content = player.Module != null ? player.Module.ContentPlayer : null;
            if (content == null)
            {
                return new JObject
                {
                    ["playerId"] = player.Id,
                    ["playing"] = false,
                    ["position"] = 0f,
                    ["duration"] = 0f,
                    ["rate"] = 1f,
                    ["loop"] = false,
                    ["muted"] = true,
                    ["path"] = player.Module != null ? (player.Module.mediaPath.Value ?? "") : "",
                    ["type"] = "none",
                };
            }
            // The path prefers the content player's current file and falls back to the module's
            // mediaPath, then to an empty string, so "path" is never null.
            return new JObject
            {
                ["playerId"] = player.Id,
                ["playing"] = content.IsPlaying(),
                ["position"] = content.GetPlaybackPosition(),
                ["duration"] = content.GetDuration(),
                ["rate"] = content.GetRate(),
                ["loop"] = content.GetLoop(),
                ["muted"] = content.GetMuted(),
                ["path"] = content.GetCurrentContentFilePath() ?? player.Module.mediaPath.Value ?? "",
                ["type"] = ContentTypeName(content.GetActiveContentType()),
            };
        }

        /// <summary>
        /// Maps the active ContentType to the lowercase name used in status JSON. Any value not
        /// listed, including ones added to the enum later, reports "none".
        /// </summary>
        private static string ContentTypeName(ContentType type)
        {
            switch (type)
            {
                case ContentType.Hap: return "hap";
                case ContentType.Video: return "video";
                case ContentType.VLC: return "vlc";
                case ContentType.Image: return "image";
                case ContentType.Shader: return "shader";
                case ContentType.NDI: return "ndi";
                case ContentType.Spout: return "spout";
                case ContentType.Node: return "node";
                default: return "none";
            }
        }

        /// <summary>
        /// Hooks OnPlaybackReachedEnd at most once per RenderPlayer object, guarded by
        /// EndEventSubscribed. This keeps a reused player from emitting duplicate end events after
        /// replays.
        /// </summary>
        private static void SubscribePlayerEndEvent(AppApiContext context, AppApiShared.RenderPlayer player)
        {
            if (player.EndEventSubscribed) return;
            var content = player.Module != null ? player.Module.ContentPlayer : null;
            // Returns without setting the flag when there is no content player yet, so a later
            // call on the same player can still subscribe.
            if (content == null) return;
            var playerId = player.Id;
            // The handler captures the id string and the context, not the player. Each end emits a
            // render.player.end event through EventSink, with kind "loop" for
            // ContentFinishedKind.Loop and "end" otherwise. Nothing is sent when EventSink is
            // null.
            content.OnPlaybackReachedEnd += kind =>
            {
                context.EventSink?.Invoke(new JObject
                {
                    ["type"] = "render.player.end",
                    ["playerId"] = playerId,
                    ["kind"] = kind == ContentFinishedKind.Loop ? "loop" : "end",
                });
            };
            player.EndEventSubscribed = true;
        }

        /// <summary>
        /// Unlike the other create calls, layers take no sessionId. They are keyed and stored
        /// globally in context.RenderLayers, and they are placed in their own lane starting at y =
        /// 220.
        /// </summary>
        private static JToken CreateRenderLayer(AppApiContext context, JObject parameters)
        {
            if (ModuleFactory.instance == null || EdgeManager.instance == null)
            {
                throw new SynapseAppApiException("internal", "ModuleFactory or EdgeManager is not available");
            }

            var requestedId = parameters.Value<string>("id");
            // Named layers become "layer:<id>" with no session prefix, so the same requested id
            // from any session maps to the same key.
            var id = string.IsNullOrEmpty(requestedId)
                ? $"layer:{Guid.NewGuid():N}"
                : $"layer:{requestedId}";
            var layerKey = string.IsNullOrEmpty(requestedId) ? null : id;
            // A missing width or height falls back to the global output size from GlobalSettings.
            // These defaults only size a new module; a reused layer ignores them.
            var width = parameters.Value<int?>("width") ?? GlobalSettings.Instance.Global_x_width;
            var height = parameters.Value<int?>("height") ?? GlobalSettings.Instance.Global_y_height;
            // Keyed re-exec replay: a surviving layer already holds its offscreen
            // composition output and any clip wired into it, so it is reused.
            if (layerKey != null)
            {
                var existing = context.GetKeyedModule(AppResourceKind.Module, layerKey);
                if (existing?.State is AppApiShared.RenderLayer existingLayer && existing.Module is AppOffscreenLayerModule)
                {
                    // A freshly requested resolution still applies to the surviving instance.
                    if ((parameters.Value<int?>("width") != null || parameters.Value<int?>("height") != null)
                        && existingLayer.Module != null)
                    {
                        // On reuse, a side that was not passed keeps the layer's stored size. For
                        // example, width 1280 alone on a 1920x1080 layer requests 1280x1080, and
                        // the stored Width and Height are then read back from the module.
                        existingLayer.Module.SetResolution(parameters.Value<int?>("width") ?? existingLayer.Width,
                            parameters.Value<int?>("height") ?? existingLayer.Height);
                        existingLayer.Width = existingLayer.Module.LayerWidth;
                        existingLayer.Height = existingLayer.Module.LayerHeight;
                        existing.LastResult = AppApiShared.ToRenderLayerJson(existingLayer);
                    }
                    // The cached LastResult is refreshed only when the resolution changed.
                    // Otherwise the result from creation time is returned.
                    context.RenderLayers[id] = existingLayer;
                    var texId = existingLayer.OutputTextureId;
                    context.ReclaimTextureProvider(texId, () => existingLayer.Module != null ? existingLayer.Module.renderTextureOutput.RenderTexture : null);
                    context.RenderTextureSources[texId] = new AppApiShared.RenderTextureSource { Module = existingLayer.Module, OutputPortName = "Render Texture" };
                    return existing.LastResult ?? AppApiShared.ToRenderLayerJson(existingLayer);
                }
            }
            // Layers step 36 right and 28 down per existing layer from (40, 220), the same stagger
            // the players use in a lower row.
            var position = new Vector2(40 + context.RenderLayers.Count * 36, 220 + context.RenderLayers.Count * 28);
            AppOffscreenLayerModule module;
            using (context.EnterScope())
            {
                module = ModuleFactory.instance.CreateModule(typeof(AppOffscreenLayerModule), position) as AppOffscreenLayerModule;
            }
            if (module == null)
            {
                throw new SynapseAppApiException("internal", "Failed to create AppOffscreenLayer module");
            }

            if (layerKey != null)
            {
                context.SeedModuleGuidIfRestored(layerKey, module);
            }
            module.UserLabel = "App " + (requestedId ?? "Layer");
            // The requested size is applied first, then the size recorded in the state and JSON is
            // read back from LayerWidth and LayerHeight, so it reflects what the module actually
            // adopted.
            module.SetResolution(width, height);
            var layer = new AppApiShared.RenderLayer
            {
                Id = id,
                Module = module,
                ModuleGuid = module.moduleData?.guidStr,
                OutputTextureId = context.QualifyTextureId(id + ":output"),
                Width = module.LayerWidth,
                Height = module.LayerHeight,
            };
            if (layerKey != null)
            {
                context.TrackModuleHandle(module);
                context.Resources?.Register(new KeyedModuleResource(AppResourceKind.Module, layerKey, module) { State = layer });
            }
            else
            {
                context.RegisterModuleHandle(module);
            }
            context.RenderLayers[id] = layer;
            context.RegisterTextureProvider(layer.OutputTextureId, () => layer.Module != null ? layer.Module.renderTextureOutput.RenderTexture : null);
            context.RenderTextureSources[layer.OutputTextureId] = new AppApiShared.RenderTextureSource { Module = module, OutputPortName = "Render Texture" };
            var layerResult = AppApiShared.ToRenderLayerJson(layer);
            if (layerKey != null && context.Resources != null && context.Resources.TryGet(AppResourceKind.Module, layerKey, out var registeredLayer) && registeredLayer is KeyedModuleResource keyedLayer)
            {
                keyedLayer.LastResult = layerResult;
            }
            return layerResult;
        }

        /// <summary>
        /// Guard for layer calls that must reach a live module. A destroyed module gives NotFound
        /// with a hint to recreate the layer.
        /// </summary>
        private static AppOffscreenLayerModule RequireLayerModule(AppApiShared.RenderLayer layer)
        {
            if (layer.Module == null)
            {
                throw SynapseAppApiException.NotFound(
                    "Render layer '" + layer.Id + "' has no live module",
                    "The offscreen layer module was destroyed; recreate it with render.createLayer.");
            }
            return layer.Module;
        }

        /// <summary>
        /// Validates the asset the same way LoadRenderPlayer does. It then awaits PlayContent on
        /// the layer's module, so a destroyed module fails with NotFound before anything plays.
        /// </summary>
        private static async UniTask<JToken> PlayRenderLayer(AppApiContext context, JObject parameters)
        {
            var layer = context.FindRenderLayer(parameters.Value<string>("layerId"));
            var assetId = parameters.Value<string>("assetId");
            if (string.IsNullOrEmpty(assetId))
            {
                throw SynapseAppApiException.InvalidParams("assetId is required");
            }
            if (!context.ImportedAssets.TryGetValue(assetId, out var asset))
            {
                throw SynapseAppApiException.NotFound("Asset not found: " + assetId);
            }

            await RequireLayerModule(layer).PlayContent(asset);
            return AppApiShared.ToRenderLayerJson(layer);
        }

        /// <summary>
        /// Partial update: only the fields present in the request are written. Opacity is clamped
        /// to 0..1. Position and scale are objects whose x and y are each optional, so
        /// {"scale":{"y":2}} leaves scaleX unchanged.
        /// </summary>
        private static JToken SetRenderLayer(AppApiContext context, JObject parameters)
        {
            var layer = context.FindRenderLayer(parameters.Value<string>("layerId"));
            var module = RequireLayerModule(layer);
            var opacity = parameters.Value<float?>("opacity");
            if (opacity.HasValue)
            {
                module.opacity.Value = Mathf.Clamp01(opacity.Value);
            }
            var rotation = parameters.Value<float?>("rotationZ");
            if (rotation.HasValue)
            {
                module.rotationZ.Value = rotation.Value;
            }
            // A position that is not a JSON object, such as an array, makes the cast null and is
            // ignored without error.
            var position = parameters["position"] as JObject;
            if (position != null)
            {
                var x = position.Value<float?>("x");
                var y = position.Value<float?>("y");
                if (x.HasValue) module.positionX.Value = x.Value;
                if (y.HasValue) module.positionY.Value = y.Value;
            }
            var scale = parameters["scale"] as JObject;
            if (scale != null)
            {
                var x = scale.Value<float?>("x");
                var y = scale.Value<float?>("y");
                if (x.HasValue) module.scaleX.Value = x.Value;
                if (y.HasValue) module.scaleY.Value = y.Value;
            }
            return BuildLayerStatus(layer);
        }

        private static JToken GetRenderLayerStatus(AppApiContext context, JObject parameters)
        {
            var layer = context.FindRenderLayer(parameters.Value<string>("layerId"));
            return BuildLayerStatus(layer);
        }

        /// <summary>
        /// For a destroyed module it reports neutral transform values (opacity 0, scale 1) with the
        /// last stored width, height and output id. For a live module every value is read back from
        /// the module's properties.
        /// </summary>
        private static JObject BuildLayerStatus(AppApiShared.RenderLayer layer)
        {
            var module = layer.Module;
            if (module == null)
            {
                return new JObject
                {
                    ["layerId"] = layer.Id,
                    ["moduleId"] = layer.ModuleGuid ?? "",
                    ["opacity"] = 0f,
                    ["rotationZ"] = 0f,
                    ["position"] = new JObject { ["x"] = 0f, ["y"] = 0f },
                    ["scale"] = new JObject { ["x"] = 1f, ["y"] = 1f },
                    ["width"] = layer.Width,
                    ["height"] = layer.Height,
                    ["output"] = layer.OutputTextureId,
                };
            }
            return new JObject
            {
                ["layerId"] = layer.Id,
                ["moduleId"] = layer.ModuleGuid ?? "",
                ["opacity"] = module.opacity.Value,
                ["rotationZ"] = module.rotationZ.Value,
                ["position"] = new JObject { ["x"] = module.positionX.Value, ["y"] = module.positionY.Value },
                ["scale"] = new JObject { ["x"] = module.scaleX.Value, ["y"] = module.scaleY.Value },
                ["width"] = module.LayerWidth,
                ["height"] = module.LayerHeight,
                ["output"] = layer.OutputTextureId,
            };
        }

        /// <summary>
        /// Only the "crossfade" type is accepted, compared without case, and a missing type
        /// defaults to it. Type validation happens before the factory check, so a bad type fails
        /// even when the factory is absent.
        /// </summary>
        private static JToken CreateRenderMixer(AppApiContext context, JObject parameters)
        {
            var session = context.FindRenderSession(parameters.Value<string>("sessionId"));
            var type = parameters.Value<string>("type") ?? "crossfade";
            if (!string.Equals(type, "crossfade", StringComparison.OrdinalIgnoreCase))
            {
                throw SynapseAppApiException.InvalidParams("Unsupported mixer type: " + type);
            }
            if (ModuleFactory.instance == null || EdgeManager.instance == null)
            {
                throw new SynapseAppApiException("internal", "ModuleFactory or EdgeManager is not available");
            }

            var requestedId = parameters.Value<string>("id");
            var id = string.IsNullOrEmpty(requestedId)
                ? $"{session.Id}:mixer:{Guid.NewGuid():N}"
                : $"{session.Id}:mixer:{requestedId}";
            var mixerKey = string.IsNullOrEmpty(requestedId) ? null : id;
            // The mix value defaults to 0 and is clamped, so 1.7 becomes 1 and -0.3 becomes 0.
            var value = Mathf.Clamp01(parameters.Value<float?>("value") ?? 0f);
            var inputs = new List<string>();
            var inputsToken = parameters["inputs"] as JArray;
            if (inputsToken != null)
            {
                // Null or empty entries are dropped before any index is assigned. ["", "a", "b"]
                // becomes ["a", "b"], and "a" then feeds Texture A.
                inputs.AddRange(inputsToken.Values<string>().Where(input => !string.IsNullOrEmpty(input)));
            }

            if (mixerKey != null)
            {
                var existing = context.GetKeyedModule(AppResourceKind.Module, mixerKey);
                if (existing?.State is AppApiShared.RenderMixer existingMixer && existing.Module is CrossFadeModule existingCrossfade)
                {
                    // On reuse the mixer state and both module properties take the new value, and
                    // the stored input list is replaced wholesale by this request's list.
                    existingMixer.Value = value;
                    existingCrossfade.mixValue.Value = value;
                    existingCrossfade.mixInput.Value = value;
                    existingMixer.InputTextureIds.Clear();
                    existingMixer.InputTextureIds.AddRange(inputs);
                    context.RenderMixers[id] = existingMixer;
                    var texId = existingMixer.OutputTextureId;
                    context.ReclaimTextureProvider(texId, () => existingMixer.Module != null ? existingMixer.Module.renderTextureOutput.RenderTexture : null);
                    context.RenderTextureSources[texId] = new AppApiShared.RenderTextureSource { Module = existingCrossfade, OutputPortName = "Out" };
                    using (context.EnterScope())
                    {
                        // Reconciles exactly two ports. Index 0 is Texture A and index 1 is
                        // Texture B. A requested input is wired, and a port with no requested
                        // input is disconnected, so a replay with one input clears a stale Texture
                        // B.
                        for (var i = 0; i < 2; i++)
                        {
                            if (i < inputs.Count) ConnectTextureToCrossFadeInput(context, inputs[i], existingCrossfade, i);
                            else AppModuleTeardown.DisconnectInput(existingCrossfade, i == 0 ? "Texture A" : "Texture B");
                        }
                    }
                    existing.LastResult = AppApiShared.ToRenderMixerJson(existingMixer);
                    return existing.LastResult;
                }
            }
            // Mixers start in a separate column at (220, 140) and step 36 right and 28 down per
            // existing mixer.
            var position = new Vector2(220 + context.RenderMixers.Count * 36, 140 + context.RenderMixers.Count * 28);
            CrossFadeModule module;
            using (context.EnterScope())
            {
                module = ModuleFactory.instance.CreateModule(typeof(CrossFadeModule), position) as CrossFadeModule;
            }
            if (module == null)
            {
                throw new SynapseAppApiException("internal", "Failed to create CrossFade module");
            }

            if (mixerKey != null)
            {
                context.SeedModuleGuidIfRestored(mixerKey, module);
            }
            module.UserLabel = "App " + (requestedId ?? "Crossfade");
            // Both mixValue and mixInput carry the same value, here and in every other place the
            // mix changes.
            module.mixValue.Value = value;
            module.mixInput.Value = value;
            var mixer = new AppApiShared.RenderMixer
            {
                Id = id,
                SessionId = session.Id,
                Type = "crossfade",
                Module = module,
                ModuleGuid = module.moduleData?.guidStr,
                OutputTextureId = context.QualifyTextureId(id + ":output"),
                Value = value,
            };
            mixer.InputTextureIds.AddRange(inputs);
            if (mixerKey != null)
            {
                context.TrackModuleHandle(module);
                context.Resources?.Register(new KeyedModuleResource(AppResourceKind.Module, mixerKey, module) { State = mixer });
            }
            else
            {
                context.RegisterModuleHandle(module);
            }
            context.RenderMixers[id] = mixer;
            context.RegisterTextureProvider(mixer.OutputTextureId, () => mixer.Module != null ? mixer.Module.renderTextureOutput.RenderTexture : null);
            context.RenderTextureSources[mixer.OutputTextureId] = new AppApiShared.RenderTextureSource { Module = module, OutputPortName = "Out" };
            using (context.EnterScope())
            {
                // A fresh module only gets its provided inputs wired. Entries beyond the second
                // are kept in InputTextureIds but never connected.
                for (var i = 0; i < mixer.InputTextureIds.Count && i < 2; i++)
                {
                    ConnectTextureToCrossFadeInput(context, mixer.InputTextureIds[i], module, i);
                }
            }
            var mixerResult = AppApiShared.ToRenderMixerJson(mixer);
            if (mixerKey != null && context.Resources != null && context.Resources.TryGet(AppResourceKind.Module, mixerKey, out var registeredMixer) && registeredMixer is KeyedModuleResource keyedMixer)
            {
                keyedMixer.LastResult = mixerResult;
            }
            return mixerResult;
        }

        /// <summary>
        /// Wires a registered texture id into Texture A (index 0) or Texture B (any other index).
        /// An empty id, a null mixer or an id missing from RenderTextureSources is skipped
        /// silently. A failed rewire only logs a warning, so the calling request still succeeds.
        /// </summary>
        private static void ConnectTextureToCrossFadeInput(AppApiContext context, string textureId, CrossFadeModule mixerModule, int inputIndex)
        {
            if (string.IsNullOrEmpty(textureId) || mixerModule == null || !context.RenderTextureSources.TryGetValue(textureId, out var source) || source?.Module == null)
            {
                return;
            }

            var inputName = inputIndex == 0 ? "Texture A" : "Texture B";
            if (!AppModuleTeardown.RewireInput(mixerModule, inputName, source.Module, source.OutputPortName))
            {
                UnityEngine.Debug.LogWarning("[SynapseApp] Failed to connect render texture '" + textureId + "' to CrossFade." + inputName);
            }
        }

        /// <summary>
        /// An absent value keeps the mixer's current value instead of resetting it. Whatever is
        /// chosen is clamped to 0..1 and written to both module properties when the module is still
        /// alive.
        /// </summary>
        private static JToken SetRenderMixerValue(AppApiContext context, JObject parameters)
        {
            var mixer = context.FindRenderMixer(parameters.Value<string>("mixerId"));
            var value = Mathf.Clamp01(parameters.Value<float?>("value") ?? mixer.Value);
            mixer.Value = value;
            if (mixer.Module != null)
            {
                mixer.Module.mixValue.Value = value;
                mixer.Module.mixInput.Value = value;
            }
            return AppApiShared.ToRenderMixerJson(mixer);
        }
        /// <summary>
        /// Builds or reuses an eight-slot stack mixer. Slot i feeds the port "Texture i+1", and
        /// slot 0 is the bottom slot. Inputs are parsed before the key lookup, so a reused and a
        /// fresh stack receive the same reconciliation through ApplyStackInputs.
        /// </summary>
        private static JToken CreateRenderStack(AppApiContext context, JObject parameters)
        {
            var session = context.FindRenderSession(parameters.Value<string>("sessionId"));
            if (ModuleFactory.instance == null || EdgeManager.instance == null)
            {
                throw new SynapseAppApiException("internal", "ModuleFactory or EdgeManager is not available");
            }

            var requestedId = parameters.Value<string>("id");
            var id = string.IsNullOrEmpty(requestedId)
                ? $"{session.Id}:stack:{Guid.NewGuid():N}"
                : $"{session.Id}:stack:{requestedId}";
            var stackKey = string.IsNullOrEmpty(requestedId) ? null : id;
            // A missing or non-array "inputs" parses to an empty list. Applied to a reused stack,
            // that disconnects and removes every existing slot.
            var requestedInputs = ParseStackInputs(parameters["inputs"] as JArray);

            if (stackKey != null)
            {
                var existing = context.GetKeyedModule(AppResourceKind.Module, stackKey);
                if (existing?.State is AppApiShared.RenderStack existingStack && existing.Module is AppStackMixerModule existingModule)
                {
                    // On reuse, inputs are reconciled before the output is reclaimed, and
                    // LastResult is rebuilt after that, so the returned JSON reflects the new
                    // slots.
                    ApplyStackInputs(context, existingStack, existingModule, requestedInputs);
                    context.RenderStacks[id] = existingStack;
                    var texId = existingStack.OutputTextureId;
                    context.ReclaimTextureProvider(texId, () => existingStack.Module != null ? existingStack.Module.renderTextureOutput.RenderTexture : null);
                    context.RenderTextureSources[texId] = new AppApiShared.RenderTextureSource { Module = existingModule, OutputPortName = "Out" };
                    existing.LastResult = AppApiShared.ToRenderStackJson(existingStack);
                    return existing.LastResult;
                }
            }
            var position = new Vector2(220 + context.RenderStacks.Count * 36, 320 + context.RenderStacks.Count * 28);
            AppStackMixerModule module;
            using (context.EnterScope())
            {
                module = ModuleFactory.instance.CreateModule(typeof(AppStackMixerModule), position) as AppStackMixerModule;
            }
            if (module == null)
            {
                throw new SynapseAppApiException("internal", "Failed to create AppStackMixer module");
            }

            if (stackKey != null)
            {
                context.SeedModuleGuidIfRestored(stackKey, module);
            }
            module.UserLabel = "App " + (requestedId ?? "Stack");
            var stack = new AppApiShared.RenderStack
            {
                Id = id,
                SessionId = session.Id,
                Module = module,
                ModuleGuid = module.moduleData?.guidStr,
                OutputTextureId = context.QualifyTextureId(id + ":output"),
            };
            if (stackKey != null)
            {
                context.TrackModuleHandle(module);
                context.Resources?.Register(new KeyedModuleResource(AppResourceKind.Module, stackKey, module) { State = stack });
            }
            else
            {
                context.RegisterModuleHandle(module);
            }
            context.RenderStacks[id] = stack;
            context.RegisterTextureProvider(stack.OutputTextureId, () => stack.Module != null ? stack.Module.renderTextureOutput.RenderTexture : null);
            context.RenderTextureSources[stack.OutputTextureId] = new AppApiShared.RenderTextureSource { Module = module, OutputPortName = "Out" };
            // Inputs are applied only after the stack is registered and its output published. A
            // stack can therefore name its own output id as a source, and the lookup then finds
            // it.
            ApplyStackInputs(context, stack, module, requestedInputs);
            var stackResult = AppApiShared.ToRenderStackJson(stack);
            if (stackKey != null && context.Resources != null && context.Resources.TryGet(AppResourceKind.Module, stackKey, out var registeredStack) && registeredStack is KeyedModuleResource keyedStack)
            {
                keyedStack.LastResult = stackResult;
            }
            return stackResult;
        }

        /// <summary>
        /// Updates one slot in place. A source is written only when present and non-null, opacity
        /// is clamped, and blend goes through ReadBlend. Fields left out keep their previous
        /// values, and the slot list grows as needed to reach the index.
        /// </summary>
        private static JToken SetRenderStackInput(AppApiContext context, JObject parameters)
        {
            var stack = context.FindRenderStack(parameters.Value<string>("stackId"));
            var module = RequireStackModule(stack);
            var index = parameters.Value<int?>("index");
            if (!index.HasValue)
            {
                throw SynapseAppApiException.InvalidParams("index is required", "Pass a 0-based slot index in 0.." + 7 + " (0 = bottom).");
            }
            // Indices 0 through 7 are valid. This check keeps SlotOpacity and SlotBlend from
            // collapsing out-of-range indices onto slot 8.
            if (index.Value < 0 || index.Value >= 8)
            {
                throw SynapseAppApiException.InvalidParams("index out of range: " + index.Value, "Valid slot indices are 0.." + 7 + " (0 = bottom slot).");
            }

            var input = EnsureStackSlot(stack, index.Value);
            // A source that names an unknown texture is still stored on the slot, but
            // ConnectTextureToStackInput skips the wiring without error.
            if (parameters["source"] != null && parameters["source"].Type != JTokenType.Null)
            {
                input.Source = parameters.Value<string>("source");
                ConnectTextureToStackInput(context, input.Source, module, index.Value);
            }
            var opacity = parameters.Value<float?>("opacity");
            if (opacity.HasValue)
            {
                input.Opacity = Mathf.Clamp01(opacity.Value);
                SlotOpacity(module, index.Value).Value = input.Opacity;
            }
            if (parameters["blend"] != null && parameters["blend"].Type != JTokenType.Null)
            {
                input.Blend = ReadBlend(parameters["blend"]);
                SlotBlend(module, index.Value).Value = input.Blend;
            }
            return AppApiShared.ToRenderStackJson(stack);
        }

        /// <summary>
        /// Throws NotFound when the stack's mixer module has been destroyed, pointing the caller to
        /// render.createStack.
        /// </summary>
        private static AppStackMixerModule RequireStackModule(AppApiShared.RenderStack stack)
        {
            if (stack.Module == null)
            {
                throw SynapseAppApiException.NotFound(
                    "Render stack '" + stack.Id + "' has no live module",
                    "The stack mixer module was destroyed; recreate it with render.createStack.");
            }
            return stack.Module;
        }

        /// <summary>
        /// Accepts objects {source, opacity?, blend?} and bare source strings. Object opacity
        /// defaults to 1 and is clamped, blend defaults to 0, and string entries keep
        /// RenderStackInput's own defaults. Other entry types are skipped without error, and at
        /// most eight entries are kept.
        /// </summary>
        private static List<AppApiShared.RenderStackInput> ParseStackInputs(JArray inputs)
        {
            var result = new List<AppApiShared.RenderStackInput>();
            if (inputs == null) return result;
            foreach (var entry in inputs)
            {
                if (result.Count >= 8) break;
                if (entry is JObject obj)
                {
                    result.Add(new AppApiShared.RenderStackInput
                    {
                        Source = obj.Value<string>("source"),
                        Opacity = Mathf.Clamp01(obj.Value<float?>("opacity") ?? 1f),
                        Blend = obj["blend"] != null && obj["blend"].Type != JTokenType.Null ? ReadBlend(obj["blend"]) : 0,
                    });
                }
                else if (entry != null && entry.Type == JTokenType.String)
                {
                    result.Add(new AppApiShared.RenderStackInput { Source = entry.Value<string>() });
                }
            }
            return result;
        }

        /// <summary>
        /// An integer is taken as an index into BlendModeNames and range-checked; with N names, N
        /// or -1 throws and lists the valid names. Any other token is read as a string and parsed
        /// by AppApiShared.ParseBlendMode. A null token means blend 0.
        /// </summary>
        private static int ReadBlend(JToken token)
        {
            if (token == null)
            {
                return 0;
            }
            if (token.Type == JTokenType.Integer)
            {
                var code = token.Value<int>();
                if (code < 0 || code >= AppApiShared.BlendModeNames.Length)
                {
                    throw SynapseAppApiException.InvalidParams(
                        "Unknown blend mode code: " + code,
                        "Valid blend modes are: " + string.Join(", ", AppApiShared.BlendModeNames) + " (0.." + (AppApiShared.BlendModeNames.Length - 1) + ").");
                }
                return code;
            }
            return AppApiShared.ParseBlendMode(token.Value<string>());
        }

        /// <summary>
        /// Makes the stack match the requested list by index. Each requested slot gets its opacity
        /// and blend on both the state and the module, and is wired only when it names a source.
        /// Slots past the list are disconnected and trimmed. For example, a stack with 5 slots
        /// given 3 inputs disconnects "Texture 4" and "Texture 5" and keeps 3 slots.
        /// </summary>
        private static void ApplyStackInputs(AppApiContext context, AppApiShared.RenderStack stack, AppStackMixerModule module, List<AppApiShared.RenderStackInput> requested)
        {
            // One scoping decision for the whole loop: a keyed node's ownership is decided
            // by whether it pre-existed, not by how many calls its construction took.
            using (context.EnterScope())
            {
                for (var i = 0; i < requested.Count && i < 8; i++)
                {
                    var input = EnsureStackSlot(stack, i);
                    var requestedInput = requested[i];
                    input.Opacity = requestedInput.Opacity;
                    input.Blend = requestedInput.Blend;
                    SlotOpacity(module, i).Value = requestedInput.Opacity;
                    SlotBlend(module, i).Value = requestedInput.Blend;
                    // An entry with no source leaves that slot's previous connection and stored
                    // Source untouched, so only opacity and blend change.
                    if (!string.IsNullOrEmpty(requestedInput.Source))
                    {
                        input.Source = requestedInput.Source;
                        ConnectTextureToStackInput(context, requestedInput.Source, module, i);
                    }
                }
                // Clear connections for slots the new desired list no longer keeps.
                for (var i = requested.Count; i < stack.Inputs.Count && i < 8; i++)
                {
                    AppModuleTeardown.DisconnectInput(module, "Texture " + (i + 1));
                }
                // Trimming runs after the disconnect loop, which needs the old Inputs.Count to
                // know how many ports to clear.
                if (stack.Inputs.Count > requested.Count)
                {
                    stack.Inputs.RemoveRange(requested.Count, stack.Inputs.Count - requested.Count);
                }
            }
        }

        /// <summary>
        /// Pads the list with default slots up to the index. Asking for slot 3 on an empty list
        /// adds four slots and returns the fourth.
        /// </summary>
        private static AppApiShared.RenderStackInput EnsureStackSlot(AppApiShared.RenderStack stack, int index)
        {
            while (stack.Inputs.Count <= index)
            {
                stack.Inputs.Add(new AppApiShared.RenderStackInput());
            }
            return stack.Inputs[index];
        }

        /// <summary>
        /// Maps a 0-based slot to the module's opacity property. Every index from 7 up, and every
        /// negative index, falls to opacity8, so callers must keep the index in 0..7.
        /// </summary>
        private static UniRx.ReactiveProperty<float> SlotOpacity(AppStackMixerModule module, int index)
        {
            switch (index)
            {
                case 0: return module.opacity1;
                case 1: return module.opacity2;
                case 2: return module.opacity3;
                case 3: return module.opacity4;
                case 4: return module.opacity5;
                case 5: return module.opacity6;
                case 6: return module.opacity7;
                default: return module.opacity8;
            }
        }

        /// <summary>
        /// Blend counterpart of SlotOpacity, with the same mapping and the same fallback to blend8
        /// for any index outside 0..6.
        /// </summary>
        private static UniRx.ReactiveProperty<int> SlotBlend(AppStackMixerModule module, int index)
        {
            switch (index)
            {
                case 0: return module.blend1;
                case 1: return module.blend2;
                case 2: return module.blend3;
                case 3: return module.blend4;
                case 4: return module.blend5;
                case 5: return module.blend6;
                case 6: return module.blend7;
                default: return module.blend8;
            }
        }

        /// <summary>
        /// Stack version of the crossfade wiring. Slot i targets the port "Texture i+1". An unknown
        /// or empty texture id returns silently, and a failed rewire logs a warning instead of
        /// throwing.
        /// </summary>
        private static void ConnectTextureToStackInput(AppApiContext context, string textureId, AppStackMixerModule stackModule, int inputIndex)
        {
            if (string.IsNullOrEmpty(textureId) || stackModule == null || !context.RenderTextureSources.TryGetValue(textureId, out var source) || source?.Module == null)
            {
                return;
            }

            var inputName = "Texture " + (inputIndex + 1);
            if (!AppModuleTeardown.RewireInput(stackModule, inputName, source.Module, source.OutputPortName))
            {
                UnityEngine.Debug.LogWarning("[SynapseApp] Failed to connect render texture '" + textureId + "' to StackMixer." + inputName);
            }
        }
        /// <summary>
        /// Builds or reuses a text render module. A reused module only gets ApplyTextProperties, so
        /// width and height in a replay are ignored. A new module may be resized before any text
        /// properties are applied.
        /// </summary>
        private static JToken CreateRenderText(AppApiContext context, JObject parameters)
        {
            var session = context.FindRenderSession(parameters.Value<string>("sessionId"));
            if (ModuleFactory.instance == null || EdgeManager.instance == null)
            {
                throw new SynapseAppApiException("internal", "ModuleFactory or EdgeManager is not available");
            }

            var requestedId = parameters.Value<string>("id");
            var id = string.IsNullOrEmpty(requestedId)
                ? $"{session.Id}:text:{Guid.NewGuid():N}"
                : $"{session.Id}:text:{requestedId}";
            var textKey = string.IsNullOrEmpty(requestedId) ? null : id;
            // A missing or null "align" must not overwrite the module's current alignment. The
            // flag carries that distinction, and the placeholder 1 is never written when the flag
            // is false.
            var hasAlign = parameters["align"] != null && parameters["align"].Type != JTokenType.Null;
            var align = hasAlign ? ReadAlignment(parameters["align"]) : 1;

            if (textKey != null)
            {
                var existing = context.GetKeyedModule(AppResourceKind.Module, textKey);
                if (existing?.State is AppApiShared.RenderText existingText && existing.Module is AppTextRenderModule existingModule)
                {
                    ApplyTextProperties(existingModule, parameters, hasAlign, align);
                    context.RenderTexts[id] = existingText;
                    var texId = existingText.OutputTextureId;
                    context.ReclaimTextureProvider(texId, () => existingText.Module != null ? existingText.Module.renderTextureOutput.RenderTexture : null);
                    context.RenderTextureSources[texId] = new AppApiShared.RenderTextureSource { Module = existingModule, OutputPortName = "Render Texture" };
                    existing.LastResult = AppApiShared.ToRenderTextJson(existingText);
                    return existing.LastResult;
                }
            }
            // Text modules start at (220, 420) and step 36 right and 28 down per existing text,
            // the lane between stacks and chains.
            var position = new Vector2(220 + context.RenderTexts.Count * 36, 420 + context.RenderTexts.Count * 28);
            AppTextRenderModule module;
            using (context.EnterScope())
            {
                module = ModuleFactory.instance.CreateModule(typeof(AppTextRenderModule), position) as AppTextRenderModule;
            }
            if (module == null)
            {
                throw new SynapseAppApiException("internal", "Failed to create AppTextRender module");
            }

            if (textKey != null)
            {
                context.SeedModuleGuidIfRestored(textKey, module);
            }
            module.UserLabel = "App " + (requestedId ?? "Text");
            var width = parameters.Value<int?>("width");
            var height = parameters.Value<int?>("height");
            // Resizing happens only when at least one side is given, and a missing side keeps the
            // module's current RtWidth or RtHeight. The recorded Width and Height are read back
            // afterwards.
            if (width.HasValue || height.HasValue)
            {
                module.SetResolution(width ?? module.RtWidth, height ?? module.RtHeight);
            }
            ApplyTextProperties(module, parameters, hasAlign, align);
            var text = new AppApiShared.RenderText
            {
                Id = id,
                SessionId = session.Id,
                Module = module,
                ModuleGuid = module.moduleData?.guidStr,
                OutputTextureId = context.QualifyTextureId(id + ":output"),
                Width = module.RtWidth,
                Height = module.RtHeight,
            };
            if (textKey != null)
            {
                context.TrackModuleHandle(module);
                context.Resources?.Register(new KeyedModuleResource(AppResourceKind.Module, textKey, module) { State = text });
            }
            else
            {
                context.RegisterModuleHandle(module);
            }
            context.RenderTexts[id] = text;
            context.RegisterTextureProvider(text.OutputTextureId, () => text.Module != null ? text.Module.renderTextureOutput.RenderTexture : null);
            context.RenderTextureSources[text.OutputTextureId] = new AppApiShared.RenderTextureSource { Module = module, OutputPortName = "Render Texture" };
            var textResult = AppApiShared.ToRenderTextJson(text);
            if (textKey != null && context.Resources != null && context.Resources.TryGet(AppResourceKind.Module, textKey, out var registeredText) && registeredText is KeyedModuleResource keyedText)
            {
                keyedText.LastResult = textResult;
            }
            return textResult;
        }

        /// <summary>
        /// Applies the same partial update as creation. Alignment is parsed before any property is
        /// written, so an invalid align code throws with the text unchanged.
        /// </summary>
        private static JToken SetRenderText(AppApiContext context, JObject parameters)
        {
            var text = context.FindRenderText(parameters.Value<string>("textId"));
            var module = RequireTextModule(text);
            var hasAlign = parameters["align"] != null && parameters["align"].Type != JTokenType.Null;
            var align = hasAlign ? ReadAlignment(parameters["align"]) : 1;
            ApplyTextProperties(module, parameters, hasAlign, align);
            return AppApiShared.ToRenderTextJson(text);
        }

        /// <summary>
        /// Throws NotFound when the text module has been destroyed, pointing the caller to
        /// render.createText.
        /// </summary>
        private static AppTextRenderModule RequireTextModule(AppApiShared.RenderText text)
        {
            if (text.Module == null)
            {
                throw SynapseAppApiException.NotFound(
                    "Render text '" + text.Id + "' has no live module",
                    "The text render module was destroyed; recreate it with render.createText.");
            }
            return text.Module;
        }

        /// <summary>
        /// Writes only the fields present. A non-null "text" replaces the content, size is floored
        /// at 1 (0.5 becomes 1), and each colour channel is clamped on its own, so
        /// {"color":{"r":2}} sets red to 1 and leaves the others.
        /// </summary>
        private static void ApplyTextProperties(AppTextRenderModule module, JObject parameters, bool hasAlign, int align)
        {
            if (parameters["text"] != null && parameters["text"].Type != JTokenType.Null)
            {
                module.text.Value = parameters.Value<string>("text") ?? string.Empty;
            }
            var size = parameters.Value<float?>("size");
            if (size.HasValue)
            {
                module.fontSize.Value = Mathf.Max(1f, size.Value);
            }
            var color = parameters["color"] as JObject;
            if (color != null)
            {
                var r = color.Value<float?>("r");
                var g = color.Value<float?>("g");
                var b = color.Value<float?>("b");
                var a = color.Value<float?>("a");
                if (r.HasValue) module.colorR.Value = Mathf.Clamp01(r.Value);
                if (g.HasValue) module.colorG.Value = Mathf.Clamp01(g.Value);
                if (b.HasValue) module.colorB.Value = Mathf.Clamp01(b.Value);
                if (a.HasValue) module.colorA.Value = Mathf.Clamp01(a.Value);
            }
            if (hasAlign)
            {
                module.alignment.Value = align;
            }
        }

        /// <summary>
        /// Integer codes are range-checked against AlignmentNames, and an out-of-range code throws
        /// with the list of valid names. Other tokens are parsed as strings by
        /// AppApiShared.ParseAlignment, and a null token gives 1.
        /// </summary>
        private static int ReadAlignment(JToken token)
        {
            if (token == null)
            {
                return 1;
            }
            if (token.Type == JTokenType.Integer)
            {
                var code = token.Value<int>();
                if (code < 0 || code >= AppApiShared.AlignmentNames.Length)
                {
                    throw SynapseAppApiException.InvalidParams(
                        "Unknown alignment code: " + code,
                        "Valid alignments are: " + string.Join(", ", AppApiShared.AlignmentNames) + " (0.." + (AppApiShared.AlignmentNames.Length - 1) + ").");
                }
                return code;
            }
            return AppApiShared.ParseAlignment(token.Value<string>());
        }

        // A reconstructed chain request: fx id plus its optional init-params object, in pipeline order.
        private sealed class RequestedEffect
        {
            public string Fx;
            /// <summary>
            /// Null when the entry was a bare id string or had no params object. ApplyEffectParams
            /// then only clears the cached params.
            /// </summary>
            public JObject Params;
        }

        /// <summary>
        /// Chains are keyed through ChainResource instead of GetKeyedModule, because one key owns a
        /// host plus its effect modules. A reused chain with the same ordered fx list keeps its
        /// modules. A changed list rebuilds only the effects, and an unmatched key builds
        /// everything.
        /// </summary>
        private static JToken CreateRenderChain(AppApiContext context, JObject parameters)
        {
            var session = context.FindRenderSession(parameters.Value<string>("sessionId"));
            if (ModuleFactory.instance == null || EdgeManager.instance == null)
            {
                throw new SynapseAppApiException("internal", "ModuleFactory or EdgeManager is not available");
            }

            var requestedId = parameters.Value<string>("id");
            var id = string.IsNullOrEmpty(requestedId)
                ? $"{session.Id}:chain:{Guid.NewGuid():N}"
                : $"{session.Id}:chain:{requestedId}";
            var chainKey = string.IsNullOrEmpty(requestedId) ? null : id;
            var source = parameters.Value<string>("source");
            var requestedEffects = ParseChainEffects(parameters["effects"] as JArray);

            // Reuse needs the resource to be a ChainResource with a live host and RenderChain
            // state. Otherwise control falls through to BuildChain.
            if (chainKey != null && context.Resources != null && context.Resources.TryGet(AppResourceKind.Module, chainKey, out var existingResource)
                && existingResource is ChainResource chainResource && chainResource.ChainModule != null
                && chainResource.State is AppApiShared.RenderChain existingState)
            {
                // The signature is the fx ids in order, compared exactly, so ["fx.blur","fx.glow"]
                // and ["fx.glow","fx.blur"] count as different and trigger a rebuild.
                var requestedSignature = requestedEffects.ConvertAll(e => e.Fx);
                if (SignaturesEqual(existingState.EffectSignature(), requestedSignature))
                {
                    context.Resources.Claim(AppResourceKind.Module, chainKey);
                    context.TrackModuleHandle(chainResource.ChainModule);
                    foreach (var effect in chainResource.Effects)
                    {
                        context.TrackModuleHandle(effect);
                    }
                    // With matching signatures the counts are equal, so each stored effect
                    // receives the params at its own index. Stored params are replaced, not
                    // merged.
                    ApplyChainParams(existingState, requestedEffects);
                    RewireChainSource(context, existingState, source);
                    context.RenderChains[id] = existingState;
                    var texId = existingState.OutputTextureId;
                    context.ReclaimTextureProvider(texId, () => existingState.Module != null ? existingState.Module.renderTextureOutput.RenderTexture : null);
                    context.RenderTextureSources[texId] = new AppApiShared.RenderTextureSource { Module = existingState.Module, OutputPortName = "Render Texture" };
                    chainResource.LastResult = AppApiShared.ToRenderChainJson(existingState);
                    return chainResource.LastResult;
                }
                // Effect list changed: rebuild the effects, recorded as a replacement.
                return RebuildChainEffects(context, chainResource, existingState, id, chainKey, source, requestedEffects);
            }

            // BuildChain returns the state. For keyed chains the cached LastResult is returned, so
            // a first call and a later replay give identical JSON.
            var chain = BuildChain(context, session.Id, id, chainKey, source, requestedEffects);
            if (chainKey != null && context.Resources != null && context.Resources.TryGet(AppResourceKind.Module, chainKey, out var registered)
                && registered is ChainResource keyedChain)
            {
                return keyedChain.LastResult;
            }
            return AppApiShared.ToRenderChainJson(chain);
        }

        // Fresh chain: create the host, instantiate + wire each effect, register everything.
        private static AppApiShared.RenderChain BuildChain(AppApiContext context, string sessionId, string id, string keyed, string source, List<RequestedEffect> requestedEffects)
        {
            // Every fx id is validated before any module exists, so one bad id fails the request
            // without creating a host or partial effects.
            foreach (var effect in requestedEffects)
            {
                RequireFxNodeInfo(effect.Fx);
            }
            var position = new Vector2(220 + context.RenderChains.Count * 36, 520 + context.RenderChains.Count * 28);
            AppFxChainModule module;
            using (context.EnterScope())
            {
                module = ModuleFactory.instance.CreateModule(typeof(AppFxChainModule), position) as AppFxChainModule;
            }
            if (module == null)
            {
                throw new SynapseAppApiException("internal", "Failed to create AppFxChain module");
            }
            if (keyed != null)
            {
                context.SeedModuleGuidIfRestored(keyed, module);
            }
            // Unkeyed chains are labelled "App Chain". Keyed ones carry their full
            // session-qualified id in the label.
            module.UserLabel = "App " + (string.IsNullOrEmpty(keyed) ? "Chain" : id);
            var chain = new AppApiShared.RenderChain
            {
                Id = id,
                SessionId = sessionId,
                Module = module,
                ModuleGuid = module.moduleData?.guidStr,
                OutputTextureId = context.QualifyTextureId(id + ":output"),
                Source = source,
            };

            var effects = new List<FxShaderModule>();
            try
            {
                FxShaderModule prev = null;
                for (var i = 0; i < requestedEffects.Count; i++)
                {
                    var request = requestedEffects[i];
                    // Effects sit in a row 200 units apart to the right of the host. For the first
                    // chain, the host at (220, 520) gets effects at (420, 520), (620, 520) and so
                    // on.
                    var nodePos = new Vector2(position.x + (i + 1) * 200f, position.y);
                    var mod = CreateEffectModule(context, request.Fx, nodePos);
                    effects.Add(mod);
                    var chainEffect = new AppApiShared.RenderChainEffect { Fx = request.Fx, Module = mod, ModuleGuid = mod.moduleData?.guidStr };
                    chain.Effects.Add(chainEffect);
                    // Links each effect's Out port to the next one's In port. The first effect's
                    // input is left for the host to handle through SetEffects.
                    if (prev != null)
                    {
                        using (context.EnterScope())
                        {
                            AppApiShared.ConnectModulePorts(prev, "Out", mod, "In");
                        }
                    }
                    prev = mod;
                    ApplyEffectParams(chainEffect, request.Params);
                }
            }
            catch
            {
                // On any failure, including a rejected param, the effects built so far are
                // destroyed newest first, then the host, and the exception is rethrown, so no
                // half-built chain remains.
                for (var i = effects.Count - 1; i >= 0; i--)
                {
                    AppModuleTeardown.Destroy(effects[i]);
                }
                AppModuleTeardown.Destroy(module);
                throw;
            }

            // The host receives its effect list only after every effect was created and configured
            // without error.
            module.SetEffects(effects);

            if (keyed != null)
            {
                context.TrackModuleHandle(module);
                foreach (var mod in effects)
                {
                    context.TrackModuleHandle(mod);
                }
                var capturedTexId = chain.OutputTextureId;
                // The texture id is copied to a local so the cleanup callback captures that
                // string. The callback removes the output's texture provider through the app
                // instance, and does nothing when no instance is present.
                var resource = new ChainResource(keyed, module, () => context.Instance?.RemoveTextureProvider(capturedTexId)) { State = chain };
                resource.Effects.AddRange(effects);
                context.Resources?.Register(resource);
            }
            else
            {
                context.RegisterModuleHandle(module);
                foreach (var mod in effects)
                {
                    context.RegisterModuleHandle(mod);
                }
            }

            context.RenderChains[id] = chain;
            context.RegisterTextureProvider(chain.OutputTextureId, () => chain.Module != null ? chain.Module.renderTextureOutput.RenderTexture : null);
            context.RenderTextureSources[chain.OutputTextureId] = new AppApiShared.RenderTextureSource { Module = module, OutputPortName = "Render Texture" };
            RewireChainSource(context, chain, source);
            var chainResult = AppApiShared.ToRenderChainJson(chain);
            if (keyed != null && context.Resources != null && context.Resources.TryGet(AppResourceKind.Module, keyed, out var registeredChain) && registeredChain is ChainResource keyedChainResource)
            {
                keyedChainResource.LastResult = chainResult;
            }
            // Returns the state, not the JSON. The JSON is only cached on the keyed resource,
            // which is where CreateRenderChain reads it back.
            return chain;
        }

        // Keyed chain survived, effect list changed: rebuild only the effect modules; the
        // host's composition output stays, so the chain gets a replacement record.
        private static JToken RebuildChainEffects(AppApiContext context, ChainResource resource, AppApiShared.RenderChain chain, string id, string keyed, string source, List<RequestedEffect> requestedEffects)
        {
            // The host module must survive, since its composition output and texture id are kept.
            // Without it the rebuild aborts with an internal error before anything is created.
            var module = chain.Module;
            if (module == null)
            {
                throw new SynapseAppApiException("internal", "Keyed chain host module is gone");
            }
            foreach (var effect in requestedEffects)
            {
                RequireFxNodeInfo(effect.Fx);
            }
            var position = new Vector2(220 + context.RenderChains.Count * 36, 520 + context.RenderChains.Count * 28);
            var effects = new List<FxShaderModule>();
            var chainEffects = new List<AppApiShared.RenderChainEffect>();
            try
            {
                FxShaderModule prev = null;
                for (var i = 0; i < requestedEffects.Count; i++)
                {
                    var request = requestedEffects[i];
                    var nodePos = new Vector2(position.x + (i + 1) * 200f, position.y);
                    var mod = CreateEffectModule(context, request.Fx, nodePos);
                    effects.Add(mod);
                    var chainEffect = new AppApiShared.RenderChainEffect { Fx = request.Fx, Module = mod, ModuleGuid = mod.moduleData?.guidStr };
                    chainEffects.Add(chainEffect);
                    if (prev != null)
                    {
                        using (context.EnterScope())
                        {
                            AppApiShared.ConnectModulePorts(prev, "Out", mod, "In");
                        }
                    }
                    prev = mod;
                    ApplyEffectParams(chainEffect, request.Params);
                }
            }
            catch
            {
                // A failed rebuild destroys only the new effects. The old effect modules are still
                // intact and attached to the host, so the chain keeps running as it was.
                for (var i = effects.Count - 1; i >= 0; i--)
                {
                    AppModuleTeardown.Destroy(effects[i]);
                }
                throw;
            }

            // Old effects are destroyed only after the whole new set was built, newest first, and
            // then the resource, the state and the host all switch to the new list.
            for (var i = resource.Effects.Count - 1; i >= 0; i--)
            {
                AppModuleTeardown.Destroy(resource.Effects[i]);
            }
            resource.Effects.Clear();
            resource.Effects.AddRange(effects);
            chain.Effects.Clear();
            chain.Effects.AddRange(chainEffects);
            module.SetEffects(effects);
            // Claims the key and tracks the host and the new effects, as the unchanged-signature
            // path does, so ownership is the same for both kinds of reuse.
            context.Resources.Claim(AppResourceKind.Module, keyed);
            context.TrackModuleHandle(module);
            foreach (var mod in effects)
            {
                context.TrackModuleHandle(mod);
            }
            context.RenderChains[id] = chain;
            var texId = chain.OutputTextureId;
            context.ReclaimTextureProvider(texId, () => chain.Module != null ? chain.Module.renderTextureOutput.RenderTexture : null);
            context.RenderTextureSources[texId] = new AppApiShared.RenderTextureSource { Module = module, OutputPortName = "Render Texture" };
            RewireChainSource(context, chain, source);
            resource.LastResult = AppApiShared.ToRenderChainJson(chain);
            return resource.LastResult;
        }

        // ---- Fx-chain helpers ----

        private static NodeInfo RequireFxNodeInfo(string fx)
        {
            // An id must resolve to an FxShader node with a database entry. Unknown ids and
            // non-FxShader nodes give NotFound; generators give InvalidParams because they have no
            // input to chain.
            var info = AppApiShared.FindNodeInfo(fx);
            if (info == null || !info.IsFxShader || info.FxShaderEntry == null)
            {
                throw SynapseAppApiException.NotFound(
                    "Unknown fx effect id: '" + fx + "'",
                    "Call modules.types() (or read NODE_CATALOG.md) and use an id whose category is an FxShader effect (e.g. 'fx.blur'); render.createChain only accepts FxShader effect ids.");
            }
            if (info.FxShaderEntry.kind == FxShaderDatabase.FxEntryKind.Generator)
            {
                throw SynapseAppApiException.InvalidParams(
                    "'" + fx + "' is a generator (texture source), not an fx effect",
                    "Generators have no input and cannot be used in render.createChain effects. Create one with modules.create and wire its output instead.");
            }
            return info;
        }

        /// <summary>
        /// Validates the id again, so the call can also stand alone. It then creates the node from
        /// its FxShader entry inside a context scope.
        /// </summary>
        private static FxShaderModule CreateEffectModule(AppApiContext context, string fx, Vector2 position)
        {
            var info = RequireFxNodeInfo(fx);
            NodeBehaviour created;
            using (context.EnterScope())
            {
                created = ModuleFactory.instance.CreateFxShaderModule(info.FxShaderEntry, position);
            }
            // A factory result of any other node type is rejected as an internal error. This
            // guarantees that every effect in a chain exposes Out, In and shader properties.
            if (created is not FxShaderModule module)
            {
                throw new SynapseAppApiException("internal", "Created fx node is not an FxShaderModule: " + fx);
            }
            return module;
        }

        /// <summary>
        /// The effect list is required and must be non-empty. Each entry is an object or a bare id
        /// string, and any other entry type fails the whole request.
        /// </summary>
        private static List<RequestedEffect> ParseChainEffects(JArray effects)
        {
            var result = new List<RequestedEffect>();
            if (effects == null || effects.Count == 0)
            {
                throw SynapseAppApiException.InvalidParams("effects is required and must be a non-empty array", "Pass effects:[{fx:'fx.blur', params?:{...}}, ...]; fx ids come from modules.types() / NODE_CATALOG.md.");
            }
            foreach (var entry in effects)
            {
                if (entry is JObject obj)
                {
                    // The fx id is read from "fx", then "id", then "type", so {"type":"fx.blur"}
                    // is accepted too. An object with none of these throws.
                    var fx = obj.Value<string>("fx") ?? obj.Value<string>("id") ?? obj.Value<string>("type");
                    if (string.IsNullOrEmpty(fx))
                    {
                        throw SynapseAppApiException.InvalidParams("each effect needs an 'fx' id", "Pass {fx:'fx.blur', params?:{...}}; fx ids come from modules.types() / NODE_CATALOG.md.");
                    }
                    result.Add(new RequestedEffect { Fx = fx, Params = obj["params"] as JObject });
                }
                else if (entry != null && entry.Type == JTokenType.String)
                {
                    result.Add(new RequestedEffect { Fx = entry.Value<string>() });
                }
                else
                {
                    throw SynapseAppApiException.InvalidParams("each effect must be an object {fx, params?} or a bare fx id string");
                }
            }
            return result;
        }

        /// <summary>
        /// Checks length first, then compares element by element with ordinal comparison, so a
        /// difference in letter case counts as a different effect id.
        /// </summary>
        private static bool SignaturesEqual(List<string> a, List<string> b)
        {
            if (a.Count != b.Count)
            {
                return false;
            }
            for (var i = 0; i < a.Count; i++)
            {
                if (!string.Equals(a[i], b[i], StringComparison.Ordinal))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Replaces the effect's cached params with this object's entries and sets each on the
        /// module in order. An unknown key throws partway through, and keys processed before it
        /// stay applied.
        /// </summary>
        private static void ApplyEffectParams(AppApiShared.RenderChainEffect effect, JObject paramsObj)
        {
            // Only the cache is cleared. Shader properties that are not named again keep their
            // current values on the module.
            effect.Params.Clear();
            if (paramsObj == null)
            {
                return;
            }
            foreach (var param in paramsObj)
            {
                effect.Params[param.Key] = param.Value;
                ApplyOneEffectParam(effect, param.Key, param.Value);
            }
        }

        /// <summary>
        /// Throws NotFound when the effect node is gone. Otherwise it sets one shader property,
        /// throwing InvalidParams with the list of settable names when the module rejects the
        /// property name.
        /// </summary>
        private static void ApplyOneEffectParam(AppApiShared.RenderChainEffect effect, string path, JToken value)
        {
            var module = effect.Module;
            if (module == null)
            {
                throw SynapseAppApiException.NotFound(
                    "Effect '" + effect.Fx + "' has no live module",
                    "The effect node was destroyed; recreate the chain with render.createChain.");
            }
            // Any object carrying r, g, b or a is read as a colour. Missing channels default to 0,
            // and alpha to 1, so {"r":1} becomes opaque red.
            if (value is JObject obj
                && (obj["r"] != null || obj["g"] != null || obj["b"] != null || obj["a"] != null))
            {
                var color = new Color(obj.Value<float?>("r") ?? 0f, obj.Value<float?>("g") ?? 0f, obj.Value<float?>("b") ?? 0f, obj.Value<float?>("a") ?? 1f);
                if (!module.TrySetShaderProperty(path, color))
                {
                    throw UnknownEffectParam(effect, path);
                }
                return;
            }
            // Every non-colour value is read as a float, and a null token sets 0. A non-numeric
            // value fails in Value<float>() before the property is tried.
            if (!module.TrySetShaderProperty(path, value != null ? value.Value<float>() : 0f))
            {
                throw UnknownEffectParam(effect, path);
            }
        }

        /// <summary>
        /// Builds the error for an unknown param and lists the module's shader property names in
        /// the hint. An empty list, or a missing module, gives a hint saying nothing is settable.
        /// </summary>
        private static SynapseAppApiException UnknownEffectParam(AppApiShared.RenderChainEffect effect, string path)
        {
            var settable = effect.Module != null
                ? string.Join(", ", System.Linq.Enumerable.Select(effect.Module.ShaderProperties, p => p.propertyName))
                : "";
            return SynapseAppApiException.InvalidParams(
                "Unknown param '" + path + "' for effect '" + effect.Fx + "'",
                string.IsNullOrEmpty(settable) ? "This effect exposes no settable shader properties." : "Settable shader properties for this effect: " + settable + ".");
        }

        /// <summary>
        /// Pairs stored effects with requested ones by index up to the shorter list. Effects past
        /// that point keep their params.
        /// </summary>
        private static void ApplyChainParams(AppApiShared.RenderChain chain, List<RequestedEffect> requested)
        {
            for (var i = 0; i < chain.Effects.Count && i < requested.Count; i++)
            {
                ApplyEffectParams(chain.Effects[i], requested[i].Params);
            }
        }

        /// <summary>
        /// Records the source on the state even when the host is gone. An empty or unregistered
        /// source disconnects the host's "Source" port. A registered one is rewired, and a failed
        /// rewire logs a warning.
        /// </summary>
        private static void RewireChainSource(AppApiContext context, AppApiShared.RenderChain chain, string source)
        {
            chain.Source = source;
            if (chain.Module == null)
            {
                return;
            }
            if (string.IsNullOrEmpty(source) || !context.RenderTextureSources.TryGetValue(source, out var entry) || entry?.Module == null)
            {
                using (context.EnterScope())
                {
                    AppModuleTeardown.DisconnectInput(chain.Module, "Source");
                }
                return;
            }
            using (context.EnterScope())
            {
                if (!AppModuleTeardown.RewireInput(chain.Module, "Source", entry.Module, entry.OutputPortName))
                {
                    UnityEngine.Debug.LogWarning("[SynapseApp] Failed to connect render texture '" + source + "' to FxChain.Source");
                }
            }
        }

        /// <summary>
        /// Updates one effect by 0-based index. A chain with 3 effects accepts 0..2, and the hint
        /// prints 0..0 for an empty chain. Unlike creation, these params merge into the cached ones
        /// instead of replacing them.
        /// </summary>
        private static JToken SetRenderChainParams(AppApiContext context, JObject parameters)
        {
            var chain = context.FindRenderChain(parameters.Value<string>("chainId"));
            var index = parameters.Value<int?>("index");
            if (!index.HasValue)
            {
                throw SynapseAppApiException.InvalidParams("index is required", "Pass the 0-based effect index in 0.." + Math.Max(0, chain.Effects.Count - 1) + " (0 = first effect).");
            }
            if (index.Value < 0 || index.Value >= chain.Effects.Count)
            {
                throw SynapseAppApiException.InvalidParams("index out of range: " + index.Value, "This chain has " + chain.Effects.Count + " effect(s); valid indices are 0.." + Math.Max(0, chain.Effects.Count - 1) + ".");
            }
            var paramsObj = parameters["params"] as JObject;
            if (paramsObj == null)
            {
                throw SynapseAppApiException.InvalidParams("params is required", "Pass params:{ '<shaderPropertyName>': value, ... }; property names come from the effect's NODE_CATALOG.md / modules.types() entry.");
            }
            var effect = chain.Effects[index.Value];
            // Each key is cached before it is applied, so a rejected key throws after the keys
            // before it were already set on the module.
            foreach (var param in paramsObj)
            {
                effect.Params[param.Key] = param.Value;
                ApplyOneEffectParam(effect, param.Key, param.Value);
            }
            return AppApiShared.ToRenderChainJson(chain);
        }

        // ---- ShaderFx (native extension effect pass) ----

        private static JToken CreateRenderShaderFx(AppApiContext context, JObject parameters)
        {
            // Builds an AppFxChain host holding a single ShaderFxModule that loads its shaders
            // from a bundle directory. The host's output is what gets published as the texture id,
            // and keyed reuse goes through ChainResource as it does for chains.
            var session = context.FindRenderSession(parameters.Value<string>("sessionId"));
            if (ModuleFactory.instance == null || EdgeManager.instance == null)
            {
                throw new SynapseAppApiException("internal", "ModuleFactory or EdgeManager is not available");
            }

            var requestedId = parameters.Value<string>("id");
            var id = string.IsNullOrEmpty(requestedId)
                ? $"{session.Id}:shaderfx:{Guid.NewGuid():N}"
                : $"{session.Id}:shaderfx:{requestedId}";
            var shaderFxKey = string.IsNullOrEmpty(requestedId) ? null : id;
            var bundle = parameters.Value<string>("bundle");
            // The bundle directory is resolved and checked before the key lookup and before any
            // module is created, so a missing directory fails with nothing changed.
            var bundleDir = ResolveShaderFxBundleDirectory(context, bundle);
            var source = parameters.Value<string>("source");
            var paramsObj = parameters["params"] as JObject;

            if (shaderFxKey != null && context.Resources != null && context.Resources.TryGet(AppResourceKind.Module, shaderFxKey, out var existingResource)
                && existingResource is ChainResource chainResource && chainResource.ChainModule != null
                && chainResource.State is AppApiShared.RenderShaderFx existingFx)
            {
                var existingModule = existingFx.Module;
                // The first test is a plain reference check that bypasses the type's overloaded
                // equality. The second applies that equality, so both must pass before the
                // surviving module is used.
                if ((object)existingModule != null && existingModule != null)
                {
                    context.Resources.Claim(AppResourceKind.Module, shaderFxKey);
                    context.TrackModuleHandle(chainResource.ChainModule);
                    context.TrackModuleHandle(existingModule);
                    // Reload only when the bundle content changed — an identical bundle keeps its pipeline state.
                    var newHash = SymeVex.ModularSystemV2.ShaderFxModule.ComputeBundleHash(bundleDir);
                    // A reload is needed when the content hash differs or the directory path
                    // differs, ignoring case. Pointing at an identical bundle in the same place
                    // keeps the loaded pipeline.
                    var bundleChanged = !string.Equals(existingModule.BundleHash, newHash, StringComparison.Ordinal) || !string.Equals(existingModule.BundleDirectory, bundleDir, StringComparison.OrdinalIgnoreCase);
                    // When the reload fails, the surviving host's output is re-registered before
                    // the error is thrown, so its texture id still resolves for the app.
                    if (bundleChanged && !existingModule.TryLoadBundle(bundleDir, out var reloadError))
                    {
                        ReclaimShaderFxOutput(context, existingFx, chainResource.ChainModule);
                        throw ShaderFxLoadError(bundle, reloadError);
                    }
                    existingFx.Bundle = bundle;
                    existingFx.BundleDirectory = bundleDir;
                    existingFx.BundleHash = existingModule.BundleHash;
                    if (bundleChanged)
                    {
                        // Cached params the changed bundle no longer has must not stay stale: a later
                        // reapply would replay them. Drop them, surfacing a warning.
                        var reloadedNames = new HashSet<string>(System.Linq.Enumerable.Select(existingModule.Parameters, p => p.Name), StringComparer.Ordinal);
                        // After a reload, cached params are split by the new bundle's param names.
                        // Names the bundle dropped are removed, and kept ones are re-sent. A kept
                        // one the module now rejects because its shape changed is removed with a
                        // warning.
                        var keptParams = new JObject();
                        var strippedParams = new List<string>();
                        foreach (var cached in existingFx.Params)
                        {
                            if (reloadedNames.Contains(cached.Key))
                            {
                                keptParams[cached.Key] = cached.Value;
                            }
                            else
                            {
                                strippedParams.Add(cached.Key);
                            }
                        }
                        foreach (var name in strippedParams)
                        {
                            existingFx.Params.Remove(name);
                        }
                        foreach (var cached in keptParams)
                        {
                            var components = ShaderFxParamComponents(cached.Value);
                            if (components == null || !existingModule.TrySetParam(cached.Key, components))
                            {
                                existingFx.Params.Remove(cached.Key);
                                UnityEngine.Debug.LogWarning($"[SynapseApp] ShaderFx '{existingFx.Id}' dropped stale cached param '{cached.Key}' on reload (no longer matches the bundle's param shape)");
                            }
                        }
                    }
                    // New params go on after stale ones are cleaned, so a value in this request
                    // overrides a kept cached value.
                    ApplyShaderFxParams(existingFx, paramsObj);
                    RewireShaderFxSource(context, existingFx, source);
                    ReclaimShaderFxOutput(context, existingFx, chainResource.ChainModule);
                    chainResource.LastResult = AppApiShared.ToRenderShaderFxJson(existingFx);
                    return chainResource.LastResult;
                }
            }

            // ShaderFx hosts start at (220, 620) and step 36 right and 28 down per existing entry.
            // The effect module sits 200 units to the right of its host.
            var position = new Vector2(220 + context.RenderShaderFxs.Count * 36, 620 + context.RenderShaderFxs.Count * 28);
            AppFxChainModule host;
            using (context.EnterScope())
            {
                host = ModuleFactory.instance.CreateModule(typeof(AppFxChainModule), position) as AppFxChainModule;
            }
            if (host == null)
            {
                throw new SynapseAppApiException("internal", "Failed to create AppFxChain host module");
            }
            if (shaderFxKey != null)
            {
                context.SeedModuleGuidIfRestored(shaderFxKey, host);
            }
            host.UserLabel = "App " + (requestedId ?? "ShaderFx") + " Host";

            ShaderFxModule module;
            using (context.EnterScope())
            {
                module = ModuleFactory.instance.CreateModule(typeof(ShaderFxModule), new Vector2(position.x + 200f, position.y)) as ShaderFxModule;
            }
            // The host already exists at this point, so a failed effect creation destroys it
            // before throwing.
            if (module == null)
            {
                AppModuleTeardown.Destroy(host);
                throw new SynapseAppApiException("internal", "Failed to create ShaderFx module");
            }
            module.UserLabel = "App " + (requestedId ?? "ShaderFx");

            var shaderFx = new AppApiShared.RenderShaderFx
            {
                Id = id,
                SessionId = session.Id,
                Module = module,
                Host = host,
                ModuleGuid = module.moduleData?.guidStr,
                HostModuleGuid = host.moduleData?.guidStr,
                OutputTextureId = context.QualifyTextureId(id + ":output"),
                Bundle = bundle,
                BundleDirectory = bundleDir,
            };
            // Bundle load and initial params are inside try, so a failed load or a rejected param
            // destroys both modules and rethrows, and nothing is registered.
            try
            {
                if (!module.TryLoadBundle(bundleDir, out var error))
                {
                    throw ShaderFxLoadError(bundle, error);
                }
                shaderFx.BundleHash = module.BundleHash;
                ApplyShaderFxParams(shaderFx, paramsObj);
            }
            catch
            {
                AppModuleTeardown.Destroy(module);
                AppModuleTeardown.Destroy(host);
                throw;
            }

            // The host receives its single effect only after a successful load, as BuildChain does
            // for a full chain.
            host.SetEffects(new[] { module });
            if (shaderFxKey != null)
            {
                context.TrackModuleHandle(host);
                context.TrackModuleHandle(module);
                var capturedTexId = shaderFx.OutputTextureId;
                // The resource is keyed on the host, with the effect module in its Effects list.
                // The cleanup callback captures a copy of the output texture id, as BuildChain's
                // does.
                var resource = new ChainResource(shaderFxKey, host, () => context.Instance?.RemoveTextureProvider(capturedTexId)) { State = shaderFx };
                resource.Effects.Add(module);
                context.Resources?.Register(resource);
            }
            else
            {
                context.RegisterModuleHandle(host);
                context.RegisterModuleHandle(module);
            }

            context.RenderShaderFxs[id] = shaderFx;
            // The provider reads the host's output, not the ShaderFx module's. Consumers therefore
            // receive the composed host result, and get null once the host is gone.
            context.RegisterTextureProvider(shaderFx.OutputTextureId, () => shaderFx.Host != null ? shaderFx.Host.renderTextureOutput.RenderTexture : null);
            context.RenderTextureSources[shaderFx.OutputTextureId] = new AppApiShared.RenderTextureSource { Module = host, OutputPortName = "Render Texture" };
            RewireShaderFxSource(context, shaderFx, source);
            var result = AppApiShared.ToRenderShaderFxJson(shaderFx);
            if (shaderFxKey != null && context.Resources != null && context.Resources.TryGet(AppResourceKind.Module, shaderFxKey, out var registered) && registered is ChainResource chainRes)
            {
                chainRes.LastResult = result;
            }
            return result;
        }

        // Repoints the host's composition output at the session's render-texture provider and
        // refreshes its source descriptor.
        private static void ReclaimShaderFxOutput(AppApiContext context, AppApiShared.RenderShaderFx existingFx, AppFxChainModule host)
        {
            // Re-registers the state under its id, installs a provider closure over the surviving
            // host, and points the source entry at that host. This runs both on a successful reuse
            // and before a failed reload throws.
            context.RenderShaderFxs[existingFx.Id] = existingFx;
            var texId = existingFx.OutputTextureId;
            context.ReclaimTextureProvider(texId, () => existingFx.Host != null ? existingFx.Host.renderTextureOutput.RenderTexture : null);
            context.RenderTextureSources[texId] = new AppApiShared.RenderTextureSource { Module = host, OutputPortName = "Render Texture" };
        }

        /// <summary>
        /// An absolute path is normalized with GetFullPath. A relative one is combined with the
        /// app's project folder first, so "fx/glow" resolves to that folder's fx/glow. Inline apps
        /// without a folder must pass absolute paths, and the final directory must exist.
        /// </summary>
        private static string ResolveShaderFxBundleDirectory(AppApiContext context, string bundle)
        {
            if (string.IsNullOrEmpty(bundle))
            {
                throw SynapseAppApiException.InvalidParams("bundle is required", "Pass the effect bundle DIRECTORY (containing binding.json + the fxconv-generated shader files), relative to the app folder or absolute.");
            }
            string full;
            if (System.IO.Path.IsPathRooted(bundle))
            {
                full = System.IO.Path.GetFullPath(bundle);
            }
            else
            {
                var folder = context.Instance?.Project?.FolderPath;
                if (string.IsNullOrEmpty(folder))
                {
                    throw SynapseAppApiException.InvalidParams("This app has no project folder to resolve a relative bundle path against", "Inline apps must pass an absolute bundle path; folder apps can use a path relative to their app folder.");
                }
                full = System.IO.Path.GetFullPath(System.IO.Path.Combine(folder, bundle));
            }
            if (!System.IO.Directory.Exists(full))
            {
                throw SynapseAppApiException.NotFound("Bundle directory not found: " + full, "The bundle is a DIRECTORY containing binding.json plus the shader files it references.");
            }
            return full;
        }

        // A missing binding.json is a client path problem; everything else is a bundle/content problem.
        private static SynapseAppApiException ShaderFxLoadError(string bundle, string error)
        {
            // Picks the error kind by the loader's message: a message starting with "binding.json
            // not found" becomes NotFound. Any other failure becomes InvalidParams, with a hint
            // naming the supported schema version.
            if (error != null && error.StartsWith("binding.json not found", StringComparison.Ordinal))
            {
                return SynapseAppApiException.NotFound("ShaderFx bundle '" + bundle + "': " + error, "The bundle directory must contain the binding.json emitted by fxconv.");
            }
            return SynapseAppApiException.InvalidParams("ShaderFx bundle '" + bundle + "' failed to load: " + error, "Bundles are produced by fxconv and must declare schema_version '" + SymeVex.ModularSystemV2.ShaderFxModule.SupportedSchemaVersion + "'; a compile message above this line comes from the native shader compiler and points at the GLSL source.");
        }

        /// <summary>
        /// Same reconciliation as RewireChainSource, but on the host's "Source" port. The source is
        /// stored even when the host is gone, an unusable id disconnects the port, and a failed
        /// rewire logs a warning.
        /// </summary>
        private static void RewireShaderFxSource(AppApiContext context, AppApiShared.RenderShaderFx shaderFx, string source)
        {
            shaderFx.Source = source;
            if (shaderFx.Host == null)
            {
                return;
            }
            if (string.IsNullOrEmpty(source) || !context.RenderTextureSources.TryGetValue(source, out var entry) || entry?.Module == null)
            {
                using (context.EnterScope())
                {
                    AppModuleTeardown.DisconnectInput(shaderFx.Host, "Source");
                }
                return;
            }
            using (context.EnterScope())
            {
                if (!AppModuleTeardown.RewireInput(shaderFx.Host, "Source", entry.Module, entry.OutputPortName))
                {
                    UnityEngine.Debug.LogWarning("[SynapseApp] Failed to connect render texture '" + source + "' to ShaderFx host.Source");
                }
            }
        }

        /// <summary>
        /// Requires a params object and applies it through ApplyShaderFxParams, so an unknown name
        /// or a wrong shape throws with the list of settable params.
        /// </summary>
        private static JToken SetRenderShaderFxParams(AppApiContext context, JObject parameters)
        {
            var shaderFx = context.FindRenderShaderFx(parameters.Value<string>("shaderFxId"));
            var paramsObj = parameters["params"] as JObject;
            if (paramsObj == null)
            {
                throw SynapseAppApiException.InvalidParams("params is required", "Pass params:{ '<bindingFieldName>': value, ... }; field names come from the createShaderFx result's params array (binding.json's Params fields).");
            }
            ApplyShaderFxParams(shaderFx, paramsObj);
            return AppApiShared.ToRenderShaderFxJson(shaderFx);
        }

        /// <summary>
        /// A null params object is a no-op. Each entry is converted and set in order. Only accepted
        /// values are cached, so after a failure the cache holds exactly the keys set before it.
        /// </summary>
        private static void ApplyShaderFxParams(AppApiShared.RenderShaderFx shaderFx, JObject paramsObj)
        {
            if (paramsObj == null)
            {
                return;
            }
            var module = shaderFx.Module;
            if (module == null)
            {
                throw SynapseAppApiException.NotFound("ShaderFx '" + shaderFx.Id + "' has no live module", "The shaderfx module was destroyed; recreate it with render.createShaderFx.");
            }
            foreach (var param in paramsObj)
            {
                var components = ShaderFxParamComponents(param.Value);
                if (components == null || !module.TrySetParam(param.Key, components))
                {
                    throw UnknownShaderFxParam(module, param.Key);
                }
                shaderFx.Params[param.Key] = param.Value;
            }
        }

        // JSON number -> 1 component; color object {r,g,b[,a]} -> 4; array -> its numbers; bool -> 1.
        // Returns null when the value shape doesn't match a scalar/color param type.
        private static float[] ShaderFxParamComponents(JToken value)
        {
            // Examples: 0.5 gives [0.5], true gives [1], [1,2,3] gives [1,2,3] and [] gives an
            // empty array. {"g":1} gives [0,1,0,1], while ["x"], {"x":1} and strings give null.
            if (value == null)
            {
                return null;
            }
            switch (value.Type)
            {
                case JTokenType.Integer:
                case JTokenType.Float:
                    return new[] { value.Value<float>() };
                case JTokenType.Boolean:
                    return new[] { value.Value<bool>() ? 1f : 0f };
                case JTokenType.Array:
                    var array = (JArray)value;
                    var items = new float[array.Count];
                    // A single non-numeric element rejects the whole array rather than skipping
                    // that element.
                    for (var i = 0; i < array.Count; i++)
                    {
                        if (array[i].Type != JTokenType.Integer && array[i].Type != JTokenType.Float)
                        {
                            return null;
                        }
                        items[i] = array[i].Value<float>();
                    }
                    return items;
                case JTokenType.Object:
                    var obj = (JObject)value;
                    if (obj["r"] != null || obj["g"] != null || obj["b"] != null || obj["a"] != null)
                    {
                        // Color object: absent channels default r/g/b to 0, a to 1.
                        return new[] { obj.Value<float?>("r") ?? 0f, obj.Value<float?>("g") ?? 0f, obj.Value<float?>("b") ?? 0f, obj.Value<float?>("a") ?? 1f };
                    }
                    return null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The hint lists each settable param as "Name (Type)" so a caller can match the number of
        /// components the type expects. An empty list gives a hint that the bundle declares no
        /// params.
        /// </summary>
        private static SynapseAppApiException UnknownShaderFxParam(SymeVex.ModularSystemV2.ShaderFxModule module, string name)
        {
            var settable = string.Join(", ", System.Linq.Enumerable.Select(module.Parameters, p => p.Name + " (" + p.Type + ")"));
            return SynapseAppApiException.InvalidParams(
                "Unknown or mistyped shaderfx param '" + name + "'",
                string.IsNullOrEmpty(settable) ? "This effect exposes no settable params (binding.json has no Params fields)." : "Settable params for this effect (value must match the type's component count): " + settable + ".");
        }
    }
}
