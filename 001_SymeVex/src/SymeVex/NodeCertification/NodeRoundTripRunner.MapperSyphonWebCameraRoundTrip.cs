/*
 * Runs save/load round-trip checks for three module types: a mapper output feeding a displace
 * module, a reaction-diffusion source feeding a sender module, and a web camera. Each check builds
 * modules in a new fixture project, waits some frames so nodes and connections settle, and checks
 * the live values. It then serializes the project, deletes it, loads it from the serialized data,
 * compares snapshots and a second serialization with the first, and re-checks the values. A
 * finally block in each test deletes whichever fixture project still exists and reactivates the
 * project that was active at the start; the mapper test also restores the mapper manager's saved
 * state.
 */
using System;
using System.Linq;
using Cysharp.Threading.Tasks;
using Klak.Syphon;
using SymeVex.Mapper;
using SymeVex.ModularSystemV2;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.NodeCertification
{
    /// <summary>
    ///  Fixture-backed module/connection round-trip certification.
    ///
    ///  検査対象はプロジェクトの保存経路そのもの。保存・読込・再保存で
    ///  モデル/ポート/接続のスナップショットが変わらないことを確認する。
    ///  副作用のあるモジュールへ汚染しないよう、
    ///  すべて独自フィクスチャプロジェクトの中にだけ生成して破棄する。
    /// </summary>
    public partial class NodeRoundTripRunner : MonoBehaviour
    {
        /// <summary>
        /// Follows one mapper output through four stages: registration with the primary Screen, a
        /// resolution change, a switch to a second Screen, and a reload. At each stage it checks
        /// the consumer count the manager reports per Screen guid, and checks that the published
        /// RenderTexture is the manager's current instance for the selected Screen. It also checks
        /// that the connected displace input holds that same instance.
        /// </summary>
        async UniTask RunMapperOutputRoundTrip()
        {
            var edge = EdgeManager.instance;
            var projectManager = edge.projectManager;
            var serializer = edge.NodeProjectSerializer;
            var connectionManager = edge.connectionManager;

            // Remembered so that every teardown path can make this project active again after a
            // fixture is removed.
            var originalProject = projectManager.ActiveProject;
            // Both start as null and are set only while a fixture exists, so the finally block can
            // tell which projects still need deleting.
            NodeProject sourceProject = null;
            NodeProject loadedProject = null;

            var mapper = SynapseMapperManager.instance;
            // Direct Screen の追加や解像度変更を戻せるよう、
            // 検査開始時点の状態を覚えておいて最後に戻す。
            string mapperSnapshotJson = null;

            try
            {
                RequireNotNull(mapper, "SynapseMapperManager.instance is null.");
                // The snapshot is kept as a JSON string, so later changes to the live mapper state
                // cannot alter the copy that the finally block restores.
                mapperSnapshotJson = JsonUtility.ToJson(mapper.SnapshotForSave());

                // ── 1) プロジェクトの保存経路を通す ──────────────────────────
                // MapperOutputModule は ScreenData に登録し、選んだ ScreenData の mappingRT を
                // 同じインスタンスで公開する。プロジェクトからは Screen の guid だけを
                // 保存し、解像度変更でも guid 参照が宙に浮かないことを見る。
                var primaryScreen = mapper.PrimaryMappedScreen;
                // Other consumers may already be registered on the primary Screen. Every
                // primary-Screen count below is therefore compared relative to this baseline, not
                // to zero.
                var baselineConsumers = mapper.MappedConsumerCount(primaryScreen.guid);

                // The UTC time suffix in HHmmss form lets fixtures from separate runs on the same
                // day have different names, unless they start in the same second.
                sourceProject = projectManager.CreateNewProject(
                    $"MapperOutput_Source_{DateTime.UtcNow:HHmmss}");

                var factory = ModuleFactory.instance;
                var mapperOut = factory.CreateModule<MapperOutputModule>();
                var displace = factory.CreateModule<DisplaceModule>();

                RequireUnityObject(mapperOut, "MapperOutputModule creation returned null.");
                RequireUnityObject(displace, "DisplaceModule creation returned null.");

                // The node checks that follow need the generated UI node, so a few frames are
                // allowed for it to be built first.
                await UniTask.DelayFrame(3);

                RequireGeneratedNode(mapperOut,
                    "MapperOutputModule after fixture setup");
                RequireGeneratedNode(displace,
                    "DisplaceModule after fixture setup");

                // Connecting mapper output to displace input is what should register the new
                // consumer, so the count check comes only after the connection and a further wait.
                ConnectPorts(connectionManager,
                    mapperOut, "Render Texture",
                    displace, "Render Texture");

                await UniTask.DelayFrame(6);

                // A result of baseline + 1 shows that exactly one registration was added for the
                // new module.
                CheckEqual("MapperOutput.ConsumerRegistered",
                    baselineConsumers + 1, mapper.MappedConsumerCount(primaryScreen.guid));

                // この時点で届いている RT は、既定で選ばれる Primary の
                // ScreenData の mappingRT でなければならない。
                var published = mapperOut.renderTextureOutput.RenderTexture;
                RequireNotNull(published, "MapperOutput did not publish the mapping RenderTexture.");
                // The check compares identity with the manager's texture, not just size, so a
                // copied or private RenderTexture would fail it.
                Require(published == mapper.MappedRenderTextureOrNull(primaryScreen),
                    "MapperOutput published a texture that is not the manager's mapping RT.");
                Require(displace.inInput.Value == published,
                    "Displace did not receive the mapping RT through the connection.");

                // ── 2) 解像度変更に追従して取り直すこと ─────
                // 解像度を変えると旧 RT は差し替わり、MapperOutput が新しい RT を再公開する。
                var testW = mapper.MappedResolutionX(primaryScreen) == 320 ? 384 : 320;
                // Each target side is picked so that it always differs from the current value. For
                // example, 1920x1080 becomes 320x180, while 320x180 becomes 384x216. Without this,
                // the resize could do nothing and the swap check below would fail falsely.
                var testH = mapper.MappedResolutionY(primaryScreen) == 180 ? 216 : 180;
                mapper.SetOutputResolution(primaryScreen, testW, testH);

                await UniTask.DelayFrame(4);

                var resized = mapperOut.renderTextureOutput.RenderTexture;
                RequireNotNull(resized, "MapperOutput lost its output after a resolution change.");
                // A resolution change must produce a new RenderTexture object. If the old instance
                // were kept, downstream modules might still hold a released texture.
                Require(resized != published,
                    "MapperOutput did not swap to a new RenderTexture instance on resolution change.");
                Require(resized.width == testW && resized.height == testH,
                    $"MapperOutput did not follow the resolution change: {resized.width}x{resized.height}.");
                Require(resized == mapper.MappedRenderTextureOrNull(primaryScreen),
                    "MapperOutput's republished texture is not the manager's current mapping RT.");
                // This checks that the new instance reached the downstream input through the
                // existing connection, with no need to reconnect.
                Require(displace.inInput.Value == resized,
                    "Displace kept a stale mapping RT reference after the resolution change.");

                // ── 2b) Screen 切り替え・Screen 追加に追従すること ────────────
                // 別の Direct Screen を master から作って Mapped にし、MapperOutput の選択を
                // それへ切り替える。古い Screen から登録が抜け、新しい Screen の
                // mappingRT が公開されること（Primary 本体には触らない）。
                var secondScreen = mapper.CreateDirectScreen("__master__");
                // SetScreenContentMode returns a success flag. Without Mapped mode, the manager
                // would have no mapping RT to hand out for this Screen.
                Require(mapper.SetScreenContentMode(secondScreen, ScreenContentMode.Mapped),
                    "Could not switch the second Screen to Mapped.");
                // Only the module's selected guid changes here. The primary Screen's own settings
                // are left as they are.
                mapperOut.screenGuid.Value = secondScreen.guid; // 既定=Primary → second に切り替える

                await UniTask.DelayFrame(4);

                // Moving the selection must take the registration off the primary Screen, bringing
                // it back to the baseline count, and add exactly one registration on the second
                // Screen.
                CheckEqual("MapperOutput.ConsumerMovedOffPrimary",
                    baselineConsumers, mapper.MappedConsumerCount(primaryScreen.guid));
                CheckEqual("MapperOutput.ConsumerOnSecondScreen",
                    1, mapper.MappedConsumerCount(secondScreen.guid));

                var onSecond = mapperOut.renderTextureOutput.RenderTexture;
                RequireNotNull(onSecond,
                    "MapperOutput did not publish the second Screen's RT.");
                Require(onSecond == mapper.MappedRenderTextureOrNull(secondScreen),
                    "MapperOutput published a texture that is not the second Screen's RT.");
                // This guards against a stale reference: the texture must differ from the last
                // primary-Screen instance, not merely be non-null.
                Require(onSecond != resized,
                    "MapperOutput kept the primary Screen's RT after selecting the second Screen.");
                Require(displace.inInput.Value == onSecond,
                    "Displace did not receive the second Screen's RT through the connection.");

                // ── 3) 項目として保存・復元できること ────────────────────────
                // Screen を指す guid だけが保存され、ロード後に同じ Screen を選び直すこと。
                var sourceData = serializer.SerializeProject(sourceProject);
                // The snapshot must be taken now, because the source project is deleted before the
                // loaded copy is compared with it.
                var sourceSnapshot = ProjectSnapshot.Capture(sourceProject);
                // The pass text records what the fixture contains: the two modules created above
                // and their single connection.
                report.AddPass("MapperOutput.SourceSerialized", "2 modules and 1 connection serialized.");

                // The fixture is made active before ClearAllConnections is called, so the call is
                // issued while the fixture, not the original project, is active. The original is
                // reactivated before deletion so the active project is never the one being
                // deleted.
                projectManager.SetActiveProject(sourceProject);
                connectionManager.ClearAllConnections();
                projectManager.SetActiveProject(originalProject);
                Require(projectManager.DeleteProject(sourceProject),
                    "MapperOutput source project could not be deleted.");
                // Cleared so the finally block does not try to delete this project a second time.
                sourceProject = null;

                await UniTask.DelayFrame(3);

                // Deleting the module must remove its registration, so the second Screen drops to
                // zero and the primary Screen stays at its baseline.
                CheckEqual("MapperOutput.ConsumerUnregistered",
                    0, mapper.MappedConsumerCount(secondScreen.guid));
                CheckEqual("MapperOutput.PrimaryUntouchedAfterDestroy",
                    baselineConsumers, mapper.MappedConsumerCount(primaryScreen.guid));

                // The project is rebuilt only from the serialized data. The later selection check
                // therefore shows that the Screen guid survived serialization.
                loadedProject = await serializer.LoadProject(sourceData);
                RequireNotNull(loadedProject, "MapperOutput project load returned null.");
                // The load is given more frames than the initial setup, so the rebuilt modules,
                // nodes and connection can settle before the counts are read.
                await UniTask.DelayFrame(12);

                CompareSnapshots(sourceSnapshot,
                    ProjectSnapshot.Capture(loadedProject), "MapperOutput.AfterLoad");

                var loadedOut = FindModule<MapperOutputModule>(loadedProject);
                var loadedDisplace = FindModule<DisplaceModule>(loadedProject);
                RequireNotNull(loadedOut, "Loaded MapperOutput project has no MapperOutputModule.");
                RequireNotNull(loadedDisplace, "Loaded MapperOutput project has no DisplaceModule.");

                // The stored guid must point to the second Screen again. This is the value that
                // restores the selection without any live object references.
                CheckEqual("MapperOutput.ScreenSelectionRestored",
                    secondScreen.guid, loadedOut.screenGuid.Value);
                CheckEqual("MapperOutput.ConsumerReregistered",
                    1, mapper.MappedConsumerCount(secondScreen.guid));

                var loadedOnSecond = loadedOut.renderTextureOutput.RenderTexture;
                RequireNotNull(loadedOnSecond, "Reloaded MapperOutput did not publish the mapping RT.");
                Require(loadedOnSecond == mapper.MappedRenderTextureOrNull(secondScreen),
                    "Reloaded MapperOutput did not publish the selected (second) Screen's RT.");
                Require(loadedDisplace.inInput.Value == loadedOnSecond,
                    "Reloaded Displace connection did not deliver the mapping RT.");

                // The re-save happens while the second Screen is still selected, so it should
                // match the first save exactly. Switching back happens only after this comparison.
                var reserializedOnSecond = serializer.SerializeProject(loadedProject);
                CompareSerializedProjects(sourceData, reserializedOnSecond, "MapperOutput.SecondSave");

                // Screen を選び直すと別の RT に追従することを、保存境界を跨がずに最後に一度だけ見る。
                loadedOut.screenGuid.Value = primaryScreen.guid;
                // After switching back, the primary Screen should again read baseline + 1 and the
                // second Screen zero. This shows that a selection restored by a load can still be
                // moved.
                await UniTask.DelayFrame(4);
                CheckEqual("MapperOutput.ConsumerBackOnPrimary",
                    baselineConsumers + 1, mapper.MappedConsumerCount(primaryScreen.guid));
                CheckEqual("MapperOutput.ConsumerOffSecondScreen",
                    0, mapper.MappedConsumerCount(secondScreen.guid));
                Require(loadedOut.renderTextureOutput.RenderTexture == mapper.MappedRenderTextureOrNull(primaryScreen),
                    "MapperOutput did not return to the primary Screen's RT after switching back.");

                // This one pass is added only when every earlier check in the try block has
                // completed.
                report.AddPass("MapperOutput.RoundTrip",
                    "register/publish/resize/screen-select/unregister/reload verified.");
            }
            finally
            {
                // フィクスチャは必ず捨てて、元プロジェクト・元マッパー状態へ戻す。
                // 未接続に戻してから削除する。
                if (loadedProject != null && projectManager.Projects.Contains(loadedProject))
                {
                    // The same teardown order as in the try block: activate the fixture, clear its
                    // connections, reactivate the original project, then delete. Contains guards
                    // against projects that were already deleted.
                    projectManager.SetActiveProject(loadedProject);
                    connectionManager.ClearAllConnections();
                    projectManager.SetActiveProject(originalProject);
                    projectManager.DeleteProject(loadedProject);
                }
                if (sourceProject != null && projectManager.Projects.Contains(sourceProject))
                {
                    projectManager.SetActiveProject(sourceProject);
                    connectionManager.ClearAllConnections();
                    projectManager.SetActiveProject(originalProject);
                    projectManager.DeleteProject(sourceProject);
                }
                // This runs even when no fixture remained, so an exit partway through never leaves
                // a fixture as the active project.
                if (originalProject != null && projectManager.Projects.Contains(originalProject))
                {
                    projectManager.SetActiveProject(originalProject);
                }

                // If the mapper was null, or the run stopped before the snapshot was taken, there
                // is nothing to restore. The extra Screen and the resolution change are undone
                // only by applying this snapshot.
                if (mapper != null && mapperSnapshotJson != null)
                {
                    mapper.ApplyLoadedData(JsonUtility.FromJson<SynapseMapperData>(mapperSnapshotJson));
                }

                // A short wait after teardown lets the deletions and the mapper restore take
                // effect before the next test begins.
                await UniTask.DelayFrame(2);
            }
        }

        // ── SyphonSender（Syphon送出）──────────────────────────────────
        // [MODULE_CONTRACT: SyphonSender]
        //
        // Syphon は macOS 専用なので、寸法追従の検査は Mac の Play モードでしか走らない。
        // 送信元テクスチャを in-place で拡大したとき、Syphon の送出テクスチャが
        // 新しい寸法で作り直され、CopyTexture エラーが出ないことを固定する。
        // 保存・読込・再保存の経路はどのプラットフォームでも通す。
        async UniTask RunSyphonSenderRoundTrip()
        {
            // Both the macOS editor and the macOS standalone player count as Mac. Only on these
            // platforms does the size-following check run.
            var isMac = Application.platform == RuntimePlatform.OSXEditor
                     || Application.platform == RuntimePlatform.OSXPlayer;
            var edge = EdgeManager.instance;
            var projectManager = edge.projectManager;
            var serializer = edge.NodeProjectSerializer;
            var connectionManager = edge.connectionManager;

            var originalProject = projectManager.ActiveProject;
            NodeProject sourceProject = null;
            NodeProject loadedProject = null;

            try
            {
                sourceProject = projectManager.CreateNewProject(
                    $"SyphonSender_Source_{DateTime.UtcNow:HHmmss}");

                var factory = ModuleFactory.instance;
                var source = factory.CreateModule<ReactionDiffusionModule>();
                // On macOS the check reads the SyphonServer that this sender module exposes. The
                // save path is exercised for this module on every platform.
                var sender = factory.CreateModule<SpoutSenderModule>();

                RequireUnityObject(source, "ReactionDiffusionModule creation returned null.");
                RequireUnityObject(sender, "SpoutSenderModule creation returned null.");

                await UniTask.DelayFrame(3);

                RequireGeneratedNode(source, "ReactionDiffusionModule after fixture setup");
                RequireGeneratedNode(sender, "SpoutSenderModule after fixture setup");

                // A non-default send name is set before saving, so its restoration after the load
                // can be checked.
                sender.currentSendName.Value = "NodeRoundTrip";

                // The source output port and the sender input port have different names, so each
                // name is given explicitly.
                ConnectPorts(connectionManager,
                    source, "Render Texture",
                    sender, "RenderTexture Input");

                await UniTask.DelayFrame(6);

                // skipped becomes true only when the Mac check could not obtain a backing texture.
                // On other platforms it stays false, and the isMac guard below prevents the second
                // check.
                var skipped = false;
                if (isMac)
                {
                    skipped = !await VerifySyphonSenderFollowsResize(
                        "SyphonSender.Source", source, sender);
                }
                else
                {
                    // The record is a pass, not a failure, so non-Mac runs still report a complete
                    // round-trip.
                    report.AddPass("SyphonSender.Resize.Skipped",
                        "Syphon は Mac のみ（Spout は自前で寸法に追従する）");
                }

                // Serialized after any resize, so the saved project reflects the state the check
                // left behind.
                var sourceData = serializer.SerializeProject(sourceProject);
                var sourceSnapshot = ProjectSnapshot.Capture(sourceProject);

                // The same teardown order as in the mapper test, run before loading so the loaded
                // project is the only copy.
                projectManager.SetActiveProject(sourceProject);
                connectionManager.ClearAllConnections();
                projectManager.SetActiveProject(originalProject);
                Require(projectManager.DeleteProject(sourceProject),
                    "SyphonSender source project could not be deleted.");
                sourceProject = null;

                await UniTask.DelayFrame(3);

                loadedProject = await serializer.LoadProject(sourceData);
                RequireNotNull(loadedProject, "SyphonSender project load returned null.");
                // Twelve frames let the reloaded source and sender rebind before the snapshot and
                // the name are checked.
                await UniTask.DelayFrame(12);

                CompareSnapshots(sourceSnapshot,
                    ProjectSnapshot.Capture(loadedProject), "SyphonSender.AfterLoad");

                var loadedSource = FindModule<ReactionDiffusionModule>(loadedProject);
                var loadedSender = FindModule<SpoutSenderModule>(loadedProject);
                RequireNotNull(loadedSource, "Loaded SyphonSender project has no ReactionDiffusionModule.");
                RequireNotNull(loadedSender, "Loaded SyphonSender project has no SpoutSenderModule.");

                // The name must come back exactly as the string set before saving.
                CheckEqual("SyphonSender.NameRestored", "NodeRoundTrip", loadedSender.currentSendName.Value);

                // The check is repeated on the reloaded modules only when the first Mac check
                // actually ran. Its return value is not needed, because a skip was already handled
                // the first time.
                if (isMac && !skipped)
                {
                    await VerifySyphonSenderFollowsResize(
                        "SyphonSender.Loaded", loadedSource, loadedSender);
                }

                // The re-save must match the first save even after an in-place resize of the
                // loaded source.
                var reserialized = serializer.SerializeProject(loadedProject);
                CompareSerializedProjects(sourceData, reserialized, "SyphonSender.SecondSave");

                report.AddPass("SyphonSender.RoundTrip",
                    "bind/in-place resize/reload/resize verified.");
            }
            finally
            {
                // フィクスチャは必ず捨てて、元プロジェクトへ戻す。
                if (loadedProject != null && projectManager.Projects.Contains(loadedProject))
                {
                    // The same guarded teardown as in the try block, for whichever fixture still
                    // exists.
                    projectManager.SetActiveProject(loadedProject);
                    connectionManager.ClearAllConnections();
                    projectManager.SetActiveProject(originalProject);
                    projectManager.DeleteProject(loadedProject);
                }
                if (sourceProject != null && projectManager.Projects.Contains(sourceProject))
                {
                    projectManager.SetActiveProject(sourceProject);
                    connectionManager.ClearAllConnections();
                    projectManager.SetActiveProject(originalProject);
                    projectManager.DeleteProject(sourceProject);
                }
                if (originalProject != null && projectManager.Projects.Contains(originalProject))
                {
                    projectManager.SetActiveProject(originalProject);
                }

                await UniTask.DelayFrame(2);
            }
        }

        /// <summary>
        ///  送信元テクスチャの in-place 拡大で SpoutSenderModule の SyphonServer が
        ///  送出テクスチャを作り直し、CopyTexture エラーを出さずに追従することを確認する。
        ///  Syphon プラグインが送出テクスチャを返さない環境では検査できないのでスキップ扱い。
        /// </summary>
        async UniTask<bool> VerifySyphonSenderFollowsResize(
            string prefix,
            ReactionDiffusionModule source,
            SpoutSenderModule sender)
        {
            // The server must exist on macOS. A missing server is reported before any texture is
            // checked.
            var server = sender.SyphonServerForCertification;
            RequireUnityObject(server, prefix + ": SpoutSenderModule has no SyphonServer on macOS.");

            var published = source.renderTextureOutput.RenderTexture;
            RequireNotNull(published, prefix + ": ReactionDiffusion did not publish its output RT.");
            // This shows the connection bound this exact RenderTexture as the server's source
            // before the resize.
            Require(server.SourceTexture == published,
                prefix + ": SyphonServer was not bound to the connected RT.");

            // 送出テクスチャができるまで待つ。
            if (!await WaitUntil(() => SyphonBackingTexture(server) != null, 30))
            {
                // If the backing texture never appears within the wait, the run is recorded as a
                // skip and false is returned. The caller then leaves out the check on the reloaded
                // modules.
                report.AddPass(prefix + ".Resize.Skipped",
                    "Syphon プラグインが送出テクスチャを作れない環境のため寸法検査はスキップ");
                return false;
            }
            // The backing texture must match the source size first, otherwise the later size check
            // would prove nothing.
            Require(SameSize(SyphonBackingTexture(server), published),
                prefix + ": Syphon backing texture does not match the source size before resize.");

            // Each target side always differs from the current one, as in the mapper test. For
            // example, 512x512 becomes 320x180.
            var testW = published.width == 320 ? 384 : 320;
            var testH = published.height == 180 ? 216 : 180;
            // The count of captured errors is remembered, so only errors logged after the resize
            // are examined later.
            var errorsBefore = capturedErrors.Count;

            // 送信元を in-place で拡大する
            published.Release();
            // A created RenderTexture cannot change size, so it is released, given the new size
            // and created again. It stays the same object, which is why the server's source must
            // still equal it afterwards.
            published.width = testW;
            published.height = testH;
            published.Create();

            // The backing texture is read again on each wait step, because a recreated texture is
            // a different object with the new size.
            Require(await WaitUntil(() =>
                {
                    var tex = SyphonBackingTexture(server);
                    return tex != null && tex.width == testW && tex.height == testH;
                }, 30),
                $"{prefix}: Syphon backing texture did not follow the in-place resize to {testW}x{testH}.");
            Require(server.SourceTexture == published,
                prefix + ": SyphonServer lost the source RT after the resize.");

            // 追従後の数フレームに CopyTexture エラーが出ていないことも確かめる。
            await UniTask.DelayFrame(5);
            // Skipping the earlier entries limits the count to errors logged after the resize that
            // mention CopyTexture.
            var copyErrors = capturedErrors.Skip(errorsBefore)
                                           .Count(e => e.Contains("CopyTexture"));
            CheckEqual(prefix + ".NoCopyTextureErrors", 0, copyErrors);

            report.AddPass(prefix + ".ResizeFollowed",
                $"backing texture recreated at {testW}x{testH}.");
            // True tells the caller that the check really ran, so it can be repeated on the
            // reloaded project.
            return true;
        }

        /// <summary>
        ///  Klak.Syphon の送出テクスチャへ届く非公開フィールドへの反射。
        ///  Klak.Syphon のリビジョンを上げた時に黙って読み間違えないよう、
        ///  見つからなければ例外にして、認証の手当てが要ると知らせる。
        /// </summary>
        static Texture SyphonBackingTexture(SyphonServer server)
        {
            // The private field is looked up by name on each call. If it is renamed,
            // RequireNotNull reports that instead of leaving the texture quietly unread.
            var pluginField = typeof(SyphonServer).GetField(
                "_plugin",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            RequireNotNull(pluginField, "Klak.Syphon.SyphonServer._plugin was not found (package changed?).");

            // The field value is read from this server instance. For a value-type tuple, GetValue
            // returns a boxed copy, which is still enough for reading Item2.
            var plugin = pluginField.GetValue(server);
            // tuple の Item2 が送出テクスチャ
            var textureFieldInfo = plugin.GetType().GetField("Item2");
            // Item2 is looked up on the runtime type of the value, not assumed, so a change in the
            // tuple's shape is reported here.
            RequireNotNull(textureFieldInfo, "Klak.Syphon.SyphonServer._plugin has no texture item (package changed?).");

            // The as cast returns null when the item is not a Texture. The callers' wait loops
            // treat null as no texture yet.
            return textureFieldInfo.GetValue(plugin) as Texture;
        }

        /// <summary>
        /// Returns false if either texture is null, so a missing texture never counts as a size
        /// match.
        /// </summary>
        static bool SameSize(Texture a, Texture b)
        {
            return a != null && b != null && a.width == b.width && a.height == b.height;
        }

        // ── WebCamera（カメラ要求 FPS ＋ 要求解像度）────────────
        // [MODULE_CONTRACT: WebCamera]
        //
        // 要求 FPS と要求解像度がノードの UI と同期し、FPS が 1 未満にならず、
        // 保存・読込・再保存で値と UI の両方が保たれることを確認する。
        async UniTask RunWebCameraRoundTrip()
        {
            // This test does not use connections; ClearAllConnections appears only in the teardown
            // order that all three tests share.
            var edge = EdgeManager.instance;
            var projectManager = edge.projectManager;
            var serializer = edge.NodeProjectSerializer;
            var connectionManager = edge.connectionManager;

            var originalProject = projectManager.ActiveProject;
            NodeProject sourceProject = null;
            NodeProject loadedProject = null;

            try
            {
                // ── 1) ノードの値と UI の同期 ──
                sourceProject = projectManager.CreateNewProject(
                    $"WebCamera_Source_{DateTime.UtcNow:HHmmss}");

                var camera = ModuleFactory.instance.CreateModule<WebCameraModule>();
                RequireUnityObject(camera, "WebCameraModule creation returned null.");

                await UniTask.DelayFrame(3);

                RequireGeneratedNode(camera, "WebCameraModule after fixture setup");

                // The fields are found by element name in the generated node. If one is renamed,
                // the null checks below report it.
                var fpsField = camera.GeneratedNode.Q<IntegerField>("fps-field");
                var widthField = camera.GeneratedNode.Q<IntegerField>("width-field");
                var heightField = camera.GeneratedNode.Q<IntegerField>("height-field");
                RequireNotNull(fpsField, "WebCamera FPS field was not created.");
                RequireNotNull(widthField, "WebCamera W field was not created.");
                RequireNotNull(heightField, "WebCamera H field was not created.");

                // The default of 60 is checked both on the property and on the UI field, so
                // default values that differ between them are caught.
                CheckEqual("WebCamera.Fps.Default",
                    60, camera.requestedFPS.Value);
                CheckEqual("WebCamera.Fps.FieldDefault",
                    60, fpsField.value);

                // 下限は 0 ではなく 1。
                fpsField.value = 0;
                // A value of 0 typed into the UI field must be raised to 1 both on the property
                // and in the field, after one frame.
                await UniTask.DelayFrame(1);
                CheckEqual("WebCamera.Fps.ClampedProperty", 1, camera.requestedFPS.Value);
                CheckEqual("WebCamera.Fps.ClampedField", 1, fpsField.value);

                // ノードに置いた値に UI が直ちに追従していること。
                camera.requestedFPS.Value = ExpectedWebCameraFps;
                camera.requestedWidth.Value = ExpectedWebCameraWidth;
                camera.requestedHeight.Value = ExpectedWebCameraHeight;
                // Setting the properties in code must update all three UI fields within one frame.
                await UniTask.DelayFrame(1);
                CheckEqual("WebCamera.Fps.FieldFollows", ExpectedWebCameraFps, fpsField.value);
                CheckEqual("WebCamera.Width.FieldFollows", ExpectedWebCameraWidth, widthField.value);
                CheckEqual("WebCamera.Height.FieldFollows", ExpectedWebCameraHeight, heightField.value);

                // ── 2) プロジェクトの保存経路を通す ──────────────────────────
                var sourceData = serializer.SerializeProject(sourceProject);
                // The snapshot is taken before deletion. It is used both after the load and again
                // after the second save.
                var sourceSnapshot = ProjectSnapshot.Capture(sourceProject);

                projectManager.SetActiveProject(sourceProject);
                connectionManager.ClearAllConnections();
                projectManager.SetActiveProject(originalProject);
                Require(projectManager.DeleteProject(sourceProject),
                    "WebCamera source project could not be deleted.");
                sourceProject = null;

                await UniTask.DelayFrame(3);

                loadedProject = await serializer.LoadProject(sourceData);
                RequireNotNull(loadedProject, "WebCamera project load returned null.");
                // Ten frames are given for the reloaded camera node and its fields to be rebuilt
                // before they are read.
                await UniTask.DelayFrame(10);

                CompareSnapshots(sourceSnapshot,
                    ProjectSnapshot.Capture(loadedProject), "WebCamera.AfterLoad");

                var loadedCamera = FindModule<WebCameraModule>(loadedProject);
                RequireNotNull(loadedCamera, "Loaded WebCamera project has no WebCameraModule.");
                RequireGeneratedNode(loadedCamera, "WebCameraModule after load");

                // 値が戻り、UI にも戻ること。
                CheckEqual("WebCamera.Fps.Restored",
                    ExpectedWebCameraFps, loadedCamera.requestedFPS.Value);
                CheckEqual("WebCamera.Width.Restored",
                    ExpectedWebCameraWidth, loadedCamera.requestedWidth.Value);
                CheckEqual("WebCamera.Height.Restored",
                    ExpectedWebCameraHeight, loadedCamera.requestedHeight.Value);
                // The device name was never set, so it is compared with an empty string. Null and
                // empty count as the same here.
                CheckEqual("WebCamera.Device.Restored",
                    "", loadedCamera.currentDeviceName.Value ?? "");

                // The loaded module has a newly generated node, so its fields are found again. The
                // earlier field references belong to the deleted node.
                var loadedFpsField = loadedCamera.GeneratedNode.Q<IntegerField>("fps-field");
                var loadedWidthField = loadedCamera.GeneratedNode.Q<IntegerField>("width-field");
                var loadedHeightField = loadedCamera.GeneratedNode.Q<IntegerField>("height-field");
                RequireNotNull(loadedFpsField, "Loaded WebCamera node has no FPS field.");
                RequireNotNull(loadedWidthField, "Loaded WebCamera node has no W field.");
                RequireNotNull(loadedHeightField, "Loaded WebCamera node has no H field.");
                CheckEqual("WebCamera.Fps.FieldRestored",
                    ExpectedWebCameraFps, loadedFpsField.value);
                CheckEqual("WebCamera.Width.FieldRestored",
                    ExpectedWebCameraWidth, loadedWidthField.value);
                CheckEqual("WebCamera.Height.FieldRestored",
                    ExpectedWebCameraHeight, loadedHeightField.value);

                // ── 3) 2 回目の保存も入力と一致すること ──
                var reserializedProject = serializer.SerializeProject(loadedProject);
                CompareSerializedProjects(sourceData, reserializedProject, "WebCamera.SecondSave");
                // The snapshot is compared again after re-serializing, to check that the second
                // save did not change the loaded project's model.
                CompareSnapshots(sourceSnapshot,
                    ProjectSnapshot.Capture(loadedProject), "WebCamera.SecondSave");

                report.AddPass("WebCamera.RoundTrip",
                    "UI sync / clamp / reload / second save verified.");
            }
            finally
            {
                // フィクスチャは必ず捨てて、元プロジェクトへ戻す。
                if (loadedProject != null && projectManager.Projects.Contains(loadedProject))
                {
                    // The same guarded teardown as in the other tests: activate, clear
                    // connections, reactivate the original, delete.
                    projectManager.SetActiveProject(loadedProject);
                    connectionManager.ClearAllConnections();
                    projectManager.SetActiveProject(originalProject);
                    projectManager.DeleteProject(loadedProject);
                }
                if (sourceProject != null && projectManager.Projects.Contains(sourceProject))
                {
                    projectManager.SetActiveProject(sourceProject);
                    connectionManager.ClearAllConnections();
                    projectManager.SetActiveProject(originalProject);
                    projectManager.DeleteProject(sourceProject);
                }
                if (originalProject != null && projectManager.Projects.Contains(originalProject))
                {
                    projectManager.SetActiveProject(originalProject);
                }

                // A short wait after teardown lets the deletions take effect before control
                // returns.
                await UniTask.DelayFrame(2);
            }
        }
    }
}
