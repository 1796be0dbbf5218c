/*
 * Keeps a separate undo and redo stack for each project and runs commands against the current
 * project. SetCurrentProject must be called before Execute, Undo or Redo, because it creates the
 * history those methods look up. Switching projects leaves the other histories intact. A single
 * instance persists across scene loads, and later duplicates destroy themselves.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SymeVex.UIToolkit
{
    public class CommandManager : MonoBehaviour
    {
        public static CommandManager instance;

        // --- プロジェクト単位のスタック ---
        private Dictionary<NodeProject, ProjectCommandHistory> projectHistories = 
            new Dictionary<NodeProject, ProjectCommandHistory>();
        
        /// <summary>
        /// Null until SetCurrentProject is called; while it is null, Execute logs an error and Undo
        /// and Redo do nothing.
        /// </summary>
        private NodeProject currentProject;

        private void Awake()
        {
            if (instance == null)
            {
                instance = this;
                DontDestroyOnLoad(gameObject);
                Debug.Log("[CommandManager] Initialized");
            }
            else
            {
                Destroy(gameObject);
            }
        }

        // 現在のプロジェクトを設定（ProjectManagerから呼ばれる）
        public void SetCurrentProject(NodeProject project)
        {
            currentProject = project;
            // A history is created only the first time a project is seen, so returning to a
            // project restores its stacks.
            if (!projectHistories.ContainsKey(project))
            {
                projectHistories[project] = new ProjectCommandHistory();
            }
        }

        public void Execute(ICommand command)
        {
            if (currentProject == null)
            {
                Debug.LogError("[CommandManager] No current project");
                return;
            }

            // The command runs before it is recorded. A new command empties the redo stack, so
            // after Execute A, Execute B, Undo and Execute C, B can no longer be redone.
            command.Execute();

            ProjectCommandHistory history = projectHistories[currentProject];
            history.undoStack.Push(command);
            history.redoStack.Clear();

            Debug.Log($"[CommandManager] Executed in '{currentProject.projectName}': {command.GetType().Name}");
        }

        public void Undo()
        {
            if (currentProject == null) return;

            ProjectCommandHistory history = projectHistories[currentProject];

            if (history.undoStack.Count > 0)
            {
                ICommand command = history.undoStack.Pop();
                command.Undo();
                history.redoStack.Push(command);
                
                Debug.Log($"[CommandManager] Undo in '{currentProject.projectName}': {command.GetType().Name}");
            }
        }

        public void Redo()
        {
            if (currentProject == null) return;

            ProjectCommandHistory history = projectHistories[currentProject];

            if (history.redoStack.Count > 0)
            {
                ICommand command = history.redoStack.Pop();
                // Redo calls Execute again, so a command must work when executed a second time
                // after Undo.
                command.Execute();
                history.undoStack.Push(command);
                
                Debug.Log($"[CommandManager] Redo in '{currentProject.projectName}': {command.GetType().Name}");
            }
        }

        /// <summary>
        /// Unlike Undo and Redo, these also check the dictionary, so they return false instead of
        /// throwing for a project that was never registered.
        /// </summary>
        public bool CanUndo => currentProject != null && 
                              projectHistories.ContainsKey(currentProject) && 
                              projectHistories[currentProject].undoStack.Count > 0;
        
        public bool CanRedo => currentProject != null && 
                              projectHistories.ContainsKey(currentProject) && 
                              projectHistories[currentProject].redoStack.Count > 0;

        // プロジェクト単位のデータ構造
        private class ProjectCommandHistory
        {
            public Stack<ICommand> undoStack = new Stack<ICommand>();
            public Stack<ICommand> redoStack = new Stack<ICommand>();
        }
    }
}
