/*
 * Keeps a set of node-graph projects and shows one at a time inside a shared transformed area.
 * Each project holds saved lists of modules and connections, plus a runtime-only full-size
 * container with three overlay layers. NodeProjectManager creates projects and adds their
 * containers to the area. SetActiveProject hides the previous container, shows the new one,
 * refreshes an optional dropdown and raises OnProjectChanged. Choosing a name in the dropdown
 * looks the project up by name and switches to it. Deleting a project removes its container and
 * destroys its modules.
 */
using UnityEngine;
using UnityEngine.UIElements;
using System.Collections.Generic;
using System.Linq;
using SymeVex.ModularSystemV2;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// プロジェクトデータクラス
    /// </summary>
    [System.Serializable]
    public class NodeProject
    {
        // UUID ベース ID
        public string projectGUID;
        // 表示名
        public string projectName;

        // ノードコンテナ（RuntimeOnlyなので保存しない）
        [System.NonSerialized]
        public VisualElement nodeContainer;

        // ワイヤー用レイヤー
        [System.NonSerialized]
        public VisualElement connectionHitTestLayer;

        /// <summary>
        /// UI Toolkit draws later children on top, so this layer sits above the hit-test layer and
        /// the loop overlay added before it.
        /// </summary>
        [System.NonSerialized]
        public VisualElement connectionDrawLayer;

        [System.NonSerialized]
        public VisualElement connectionFrontLayer;

        [System.NonSerialized]
        public NodeProject parentProject;

        // アプリスコーププロジェクト判定用 (非シリアライズ)
        [System.NonSerialized]
        public string ownerAppId;

        /// <summary>
        /// Projects with a non-empty ownerAppId are left out of the dropdown choices.
        /// </summary>
        public bool IsAppScope => !string.IsNullOrEmpty(ownerAppId);

        // モジュール (保存対象)
        public List<Module> modules = new List<Module>();

        // 接続情報 (保存対象)
        public List<EdgeConnection> connections = new List<EdgeConnection>();

        /// <summary>
        /// プロジェクトのコードやview要素を作る。
        /// </summary>
        /// <param name="name"></param>
        public NodeProject(string name)
        {
            projectName = name;
            // The "N" format gives 32 hex digits with no hyphens.
            projectGUID = System.Guid.NewGuid().ToString("N");

            // ノードコンテナ作成
            nodeContainer = new VisualElement();
            nodeContainer.name = "Project_" + projectName;
            nodeContainer.style.position = Position.Absolute;
            nodeContainer.style.left = 0;
            nodeContainer.style.top = 0;
            nodeContainer.style.width = Length.Percent(100);
            nodeContainer.style.height = Length.Percent(100);
            // The container stays hidden until SetActiveProject sets it to Flex, so projects that
            // are never activated are never shown.
            nodeContainer.style.display = DisplayStyle.None; // 初期状態は非表示

            // The order of these Add calls sets the stacking: hit-test layer at the bottom, then
            // the loop overlay, the draw layer, and the front layer on top.
            connectionHitTestLayer = CreateLayer(PickingMode.Ignore);
            nodeContainer.Add(connectionHitTestLayer);

            nodeContainer.Add(new GraphInsertLoopOverlay(this));

            connectionDrawLayer = CreateLayer(PickingMode.Ignore);
            nodeContainer.Add(connectionDrawLayer);

            connectionFrontLayer = CreateLayer(PickingMode.Ignore);
            nodeContainer.Add(connectionFrontLayer);
        }

        /// <summary>
        /// All four edges are pinned to 0, so the layer resizes with the container. Every caller
        /// passes Ignore, so pointer events pass through to the elements underneath.
        /// </summary>
        private VisualElement CreateLayer(PickingMode pickingMode)
        {
            VisualElement element = new VisualElement();
            element.style.position = Position.Absolute;
            element.style.left = 0;
            element.style.top = 0;
            element.style.right = 0;
            element.style.bottom = 0;
            element.pickingMode = pickingMode;

            return element;
        }
    }

    /// <summary>
    /// プロジェクト管理マネージャー(プロジェクトの作成や削除を行う)
    /// </summary>
    public class NodeProjectManager
    {
        private NodeProject activeProject;
        private DropdownField projectDropdown;
        private VisualElement transformedArea;

        // プロジェクト一覧
        private List<NodeProject> projects = new List<NodeProject>();

        // 外部からは読み取り専用
        public NodeProject ActiveProject => activeProject;
        public IReadOnlyList<NodeProject> Projects => projects;
        // プロジェクト変更を通知 (DotBackground等が購読)
        public event System.Action<NodeProject> OnProjectChanged;

        /// <summary>
        /// transformedArea must not be null, because both create methods add containers to it. A
        /// null dropdown turns every dropdown update into a no-op.
        /// </summary>
        public NodeProjectManager(VisualElement transformedArea, DropdownField projectDropdown = null)
        {
            this.transformedArea = transformedArea;
            this.projectDropdown = projectDropdown;

            // ドロップダウンの変更イベントを購読
            if (projectDropdown != null)
            {
                projectDropdown.RegisterValueChangedCallback(OnDropdownChanged);
            }
        }

        /// <summary>
        /// 新しいプロジェクトを作成する
        /// </summary>
        /// <param name="name">プロジェクト名</param>
        /// <returns></returns>
        public NodeProject CreateNewProject(string name)
        {
            NodeProject project = new NodeProject(name);
            projects.Add(project);
            // The container is attached while still hidden, and SetActiveProject then makes it
            // visible.
            transformedArea.Add(project.nodeContainer);

            // 新規作成したコンテナをアクティブにする
            SetActiveProject(project);
            UpdateProjectDropdown();

            Debug.Log("[NodeProjectManager] Created project: " + name);
            return project;
        }

        /// <summary>
        /// 新しいプロジェクトを作成する(隠しプロジェクト)
        /// </summary>
        /// <param name="name">プロジェクト名</param>
        /// <returns></returns>
        public NodeProject CreateHiddenProject(string name)
        {
            // Nothing is activated or refreshed here. The project joins the dropdown on the next
            // refresh unless ownerAppId has been set by then.
            NodeProject project = new NodeProject(name);
            projects.Add(project);
            transformedArea.Add(project.nodeContainer);

            Debug.Log("[NodeProjectManager] Created hidden project: " + name);
            return project;
        }

        /// <summary>
        /// プロジェクトをアクティブにする
        /// </summary>
        /// <param name="project"></param>
        public void SetActiveProject(NodeProject project)
        {
            // Re-selecting the current project returns early and raises no event;
            // NotifyProjectChanged re-sends the event instead.
            if (activeProject == project) return;

            // 前のプロジェクトを非表示
            if (activeProject != null)
            {
                activeProject.nodeContainer.style.display = DisplayStyle.None;
            }

            // Passing null hides the current container and shows nothing. The event still fires,
            // with null.
            activeProject = project;

            // 新しいプロジェクトを表示
            if (activeProject != null)
            {
                activeProject.nodeContainer.style.display = DisplayStyle.Flex;
            }

            // Setting the dropdown value can raise OnDropdownChanged and call back into this
            // method. activeProject is already assigned at that point, so the guard at the top
            // returns at once and stops the recursion.
            UpdateProjectDropdown();

            // 購読側(DotBackground等)にアクティブ切り替えを通知
            OnProjectChanged?.Invoke(activeProject);

            Debug.Log("[NodeProjectManager] Switched to project: " + project?.projectName);
        }

        /// <summary>
        /// プロジェクトが切り替わっていなくても、購読側へ現在のアクティブプロジェクトを再通知する
        /// </summary>
        public void NotifyProjectChanged()
        {
            OnProjectChanged?.Invoke(activeProject);
        }

        /// <summary>
        /// プロジェクトを削除する
        /// </summary>
        /// <param name="project"></param>
        /// <returns></returns>
        public bool DeleteProject(NodeProject project)
        {
            // A null project and a list of one or fewer both take this path, so the warning text
            // also appears when null is passed.
            if (project == null || projects.Count <= 1)
            {
                Debug.LogWarning("[NodeProjectManager] Cannot delete the last project");
                return false;
            }

            // アクティブプロジェクトの場合は別のプロジェクトに切り替え
            if (activeProject == project)
            {
                int index = projects.IndexOf(project);
                // Switches to the previous entry, or to entry 1 when deleting entry 0. For
                // example, deleting index 3 activates index 2. The count check above guarantees
                // index 1 exists.
                int newIndex = index > 0 ? index - 1 : 1;
                SetActiveProject(projects[newIndex]);
            }

            // ビジュアル要素を削除
            project.nodeContainer.RemoveFromHierarchy();

            // プロジェクト内の全モジュールをDestroy
            foreach (var module in project.modules.ToList())
            {
                // ToList takes a snapshot of the list. Unity carries out Destroy at the end of the
                // frame, not right away.
                if (module != null) Object.Destroy(module);
            }

            // プロジェクトリストから削除
            projects.Remove(project);

            // The dropdown is rebuilt after the removal so the deleted name is no longer listed.
            UpdateProjectDropdown();
            Debug.Log("[NodeProjectManager] Deleted project: " + project.projectName);
            return true;
        }

        /// <summary>
        /// プロジェクトを全て削除する(初期化)
        /// </summary>
        public void DeleteAllProjects()
        {
            // プロジェクト内の全モジュールをDestroyしてからビジュアル要素を削除
            for (int i = projects.Count - 1; i >= 0; i--)
            {
                // Each container is detached and its modules destroyed. The list itself is emptied
                // only after the loop.
                var proj = projects[i];
                proj.nodeContainer.RemoveFromHierarchy();
                foreach (var module in proj.modules.ToList())
                {
                    if (module != null) Object.Destroy(module);
                }
            }

            // activeProject is reset without raising OnProjectChanged. The dropdown then gets
            // empty choices while its value is left as it was.
            projects.Clear();
            activeProject = null;
            UpdateProjectDropdown();

            Debug.Log("[NodeProjectManager] All projects deleted");
        }

        /// <summary>
        /// プロジェクトをProject名で検索する
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public NodeProject FindProjectByName(string name)
        {
            // Names are not checked for uniqueness, so a duplicate name resolves to the
            // earliest-added project. This also applies to dropdown selection.
            return projects.Find(p => p.projectName == name);
        }

        /// <summary>
        /// 現在のプロジェクトをクリアする(削除ではない)
        /// </summary>
        public void ClearActiveProject()
        {
            // Modules are destroyed only while NodeRegistry.instance exists, but the modules list
            // is cleared either way. The connections list is not touched.
            if (activeProject == null) return;

            // 現在のプロジェクト内の全モジュールを破壊
            if (NodeRegistry.instance != null)
            {
                // ToList()でコピーしてから削除（foreachとDestroyの競合を避ける）
                foreach (var module in activeProject.modules.ToList())
                {
                    if (module != null)
                    {
                        // This destroys the module's whole GameObject.
                        Object.Destroy(module.gameObject);
                    }
                }
            }

            // プロジェクトのモジュールリストをクリア
            activeProject.modules.Clear();

            Debug.Log("[NodeProjectManager] Active project cleared");
        }

        /// <summary>
        /// プロジェクトUIを更新する
        /// </summary>
        public void UpdateProjectUI()
        {
            // Public entry point for refreshing the dropdown from outside.
            UpdateProjectDropdown();
        }

        /// <summary>
        /// プロジェクトのドロップダウンを更新する
        /// </summary>
        private void UpdateProjectDropdown()
        {
            if (projectDropdown == null) return;

            // Rebuilt from scratch on every call, in the order projects were added, skipping
            // app-scope projects.
            List<string> projectNames = projects.Where(p => !p.IsAppScope).Select(p => p.projectName).ToList();
            projectDropdown.choices = projectNames;

            if (activeProject != null)
            {
                // If the active project is app-scope, this value is a name that is not among the
                // choices.
                projectDropdown.value = activeProject.projectName;
            }
        }

        /// <summary>
        /// プロジェクトのドロップダウンの値が変更された時のイベントハンドラ
        /// </summary>
        /// <param name="evt"></param>
        private void OnDropdownChanged(ChangeEvent<string> evt)
        {
            // Matches by display name, so the switch follows FindProjectByName's first-match rule.
            NodeProject project = FindProjectByName(evt.newValue);
            if (project != null)
            {
                SetActiveProject(project);
            }
        }
    }
}
