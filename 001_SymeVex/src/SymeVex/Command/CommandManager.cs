/*
 * Runs ICommand objects through one lazily created CommandManager component and records each one
 * on an undo stack capped at 30 entries. Execute also takes shortcut focus from
 * NodeEditorCommandManager. Undo and Redo act only while this manager is active, and they forward
 * to LayerHistory instead of reading the local stacks.
 */
using SymeVex.Layer;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

namespace SymeVex.Command
{
    public class CommandManager : MonoBehaviour
    {
        //シングルトン管理
        private static CommandManager instance;
        /// <summary>
        /// On first access with no stored instance, a GameObject named CommandManager is created
        /// and this component is added to it; instance is assigned only here.
        /// </summary>
        public static CommandManager Instance
        {
            get
            {
                if (instance == null)
                {
                    GameObject obj = new GameObject("CommandManager");
                    instance = obj.AddComponent<CommandManager>();
                }
                return instance;
            }
        }
        CommandManager() { }



        private bool isActive = false;//shortcut入力を受け付けるかどうか．

        private Stack<ICommand> undoStack = new Stack<ICommand>();
        private Stack<ICommand> redoStack = new Stack<ICommand>();


        public void SetActive()
        {
            isActive = true;
        }

        public void SetInactive()
        {
            isActive = false;
        }


        /// <summary>
        /// Focus switches before Invoke, and the command is pushed only after Invoke returns, so a
        /// command whose Invoke throws is never recorded.
        /// </summary>
        public void Execute(ICommand command)
        {
            SetActive();
            NodeEditorCommandManager.Instance.SetInactive();
            command.Invoke();
            undoStack.Push(command);
            TrimStackSize(ref undoStack,30);
        }

        private void Undo()
        {
            if (!isActive)
            {
                return;
            }

            // The null-conditional call makes this do nothing when LayerHistory has no instance.
            LayerHistory.instance?.Undo();
        }

        private void Redo()
        {
            if (!isActive)
            {
                return;
            }

            LayerHistory.instance?.Redo();
        }

        private bool CanUndo()
        {
            if(0 < undoStack.Count)
            {
                return true;
            }

            return false;
        }

        private bool CanRedo()
        {
            if(0 < redoStack.Count)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Keeps the newest size commands. Copying a stack enumerates it top to bottom, so the copy
        /// has the oldest command on top, and popping removes the oldest entries. The second copy
        /// restores the original order. With 31 commands and size 30, only the first command pushed
        /// is dropped.
        /// </summary>
        public static void TrimStackSize(ref Stack<ICommand> commandStack, int size)
        {
            var reverseStack = new Stack<ICommand>(commandStack); // 逆順に並び替えた新しい Stack

            while (reverseStack.Count > size)
            {
                reverseStack.Pop(); // 先頭の要素を削除
            }

            // 元の順番に戻した新しい Stack を元のスタックに代入
            commandStack = new Stack<ICommand>(reverseStack);
        }

        public void ResetHistory()
        {
            undoStack.Clear();
            redoStack.Clear();
        }


    }
}
