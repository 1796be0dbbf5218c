/*
 * Per-project undo and redo for the node editor. Execute invokes a command, pushes it onto the
 * current NodeProject's undo stack, clears redo and trims the stack to 30. Update polls Left
 * Control with Z or Y and moves commands between the two stacks. Execute also sets this manager
 * active and CommandManager inactive, so these shortcuts apply only once a node editor command has
 * run.
 */
using UniRx.Triggers;
using UnityEngine;

namespace SymeVex.Command
{
    public class NodeEditorCommandManager : MonoBehaviour
    {
        [SerializeField] private SymeVex.ModularSystem.NodeProject currentNodeProject;
        private static NodeEditorCommandManager instance;
        /// <summary>
        /// Undo and Redo return immediately until Execute or SetActive sets this.
        /// </summary>
        private bool isActive = false;

        private NodeEditorCommandManager() { }

        /// <summary>
        /// Lazy singleton: if no instance is set, the first access builds a GameObject and adds
        /// this component.
        /// </summary>
        public static NodeEditorCommandManager Instance
        {
            get
            {
                if (instance == null)
                {
                    GameObject go = new GameObject("NodeEditorCommandManager");
                    instance = go.AddComponent<NodeEditorCommandManager>();
                }
                return instance;
            }
        }

        public void SetCurrentNodeProject(SymeVex.ModularSystem.NodeProject nodeProject)
        {
            currentNodeProject = nodeProject;
        }

        public void SetActive()
        {
            isActive = true;
        }

        public void SetInactive()
        {
            isActive = false;
        }

        public void Execute(ICommand command)
        {
            // With no project there are no stacks, so the command is not even invoked.
            if (currentNodeProject == null) return;

            SetActive();
            CommandManager.Instance.SetInactive();

            command.Invoke();
            // 先行実行済みのコマンドのリストにプッシュ
            currentNodeProject.undoStack.Push(command);
            // Any newly executed command discards the redo history.
            currentNodeProject.redoStack.Clear();
            // Caps the undo history at 30 through CommandManager.TrimStackSize.
            CommandManager.TrimStackSize(ref currentNodeProject.undoStack, 30);
        }

        private void Update()
        {
            // Only the left Control key counts, and GetKeyDown makes one press of Z perform one
            // step.
            if (Input.GetKey(KeyCode.LeftControl) &&
                Input.GetKeyDown(KeyCode.Z))
            {
                Undo();
            }

            if (Input.GetKey(KeyCode.LeftControl) &&
                Input.GetKeyDown(KeyCode.Y))
            {
                Redo();
            }
        }

        /// <summary>
        /// Does nothing while inactive, without a project, or with an empty undo stack. Otherwise
        /// it pops the newest command, runs its Undo, and moves it onto the redo stack, which is
        /// also capped at 30.
        /// </summary>
        private void Undo()
        {
            if (!isActive) return;

            if (currentNodeProject == null) return;

            if (!CanUndo()) return;

            // 先行実行済みコマンドリストからポップ
            ICommand command = currentNodeProject.undoStack.Pop();
            // ポップしたコマンドをアンドゥ実行
            command.Undo();

            // プッシュ
            currentNodeProject.redoStack.Push(command);
            CommandManager.TrimStackSize(ref currentNodeProject.redoStack, 30);
        }

        /// <summary>
        /// Mirrors Undo: it pops from the redo stack, runs Redo, and pushes the command back onto
        /// the undo stack under the same 30-entry cap.
        /// </summary>
        private void Redo()
        {
            if (!isActive) return;

            if (currentNodeProject == null) return;

            if (!CanRedo()) return;

            ICommand command = currentNodeProject.redoStack.Pop();
            command.Redo();

            // プッシュ
            currentNodeProject.undoStack.Push(command);
            CommandManager.TrimStackSize(ref currentNodeProject.undoStack, 30);
        }

        bool CanUndo()
        {
            return 0 < currentNodeProject.undoStack.Count;
        }

        bool CanRedo()
        {
            return 0 < currentNodeProject.redoStack.Count;
        }
    }
}
