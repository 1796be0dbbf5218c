/*
 * Binds each layer property text field to an undoable edit command, with one handler class per
 * property and the same SelectInput body in each. On selection, a handler ends its earlier
 * subscriptions and builds a fresh command from the target layer's GUID, its current name, the
 * toggle group, the layer structure manager and the field. It then listens to the field's value
 * changes. The first change runs the command through CommandManager, which invokes it and pushes
 * it on the undo stack. Every change that differs from preStr then passes the new text to the
 * command, so one editing session becomes one undo step.
 */
using SymeVex.Layer;
using TMPro;
using UniRx;
using UnityEngine;


namespace SymeVex.Command
{
    /// <summary>
    /// Handler for the layer name field. Each SelectInput call starts a new edit session bound to
    /// whichever layer TargetLayerAbstract holds at that moment.
    /// </summary>
    public class LayerNameEditCommandHandler : LayerPropertyEditorCommandHandlerAbstract
    {
        public override void SelectInput()
        {
            // Ending the previous session's subscriptions keeps an older command from receiving
            // text typed for this one.
            foreach (var dis in disposables)
            {
                dis.Dispose();
            }

            // The commands shown in this document find their layer again by this GUID in Undo and
            // Redo, so they do not hold the layer object itself.
            LayerNameEditCommand command = new LayerNameEditCommand(
                            layerPropertyEditor.TargetLayerAbstract.Value.CurrentGuid,
                            layerPropertyEditor.TargetLayerAbstract.Value.CurrentLayerName,
                            togglePropertyGroup,
                            layerStructureManager,
                            targetInput);

            // preStr is the baseline text for this session. A value equal to it is not passed to
            // UpdateNewStr.
            preStr = layerPropertyEditor.TargetLayerAbstract.Value.CurrentLayerName;
            // Reset here so that the first change of this session is the one that triggers
            // Execute.
            isFirstInput = true;

            targetInput.onValueChanged.AsObservable()
                .Subscribe(value =>
                {
                    // Execute runs once per session. It invokes the command, pushes it on the undo
                    // stack and takes shortcut focus from the node editor.
                    if (isFirstInput == true)
                    {
                        CommandManager.Instance.Execute(command);
                    }
                    // Example: with preStr "Layer", typing "Layer2" fires one event. That event
                    // calls Execute first and then UpdateNewStr("Layer2").
                    if (value != preStr)
                    {
                        command.UpdateNewStr(value);
                    }
                    isFirstInput = false;
                })
                .AddTo(disposables);
        }

    }
    /// <summary>
    /// Handler for the X position field. It follows the same session flow as the name handler; only
    /// the command type differs.
    /// </summary>
    public class LayerPosXEditCommandHandler : LayerPropertyEditorCommandHandlerAbstract
    {
        public override void SelectInput()
        {
            foreach (var dis in disposables)
            {
                dis.Dispose();
            }

            LayerPosXEditCommand command = new LayerPosXEditCommand(
                            layerPropertyEditor.TargetLayerAbstract.Value.CurrentGuid,
                            layerPropertyEditor.TargetLayerAbstract.Value.CurrentLayerName,
                            togglePropertyGroup,
                            layerStructureManager,
                            targetInput);

            // preStr is read before the subscription is made, so the comparison below uses the
            // value captured at selection time.
            preStr = layerPropertyEditor.TargetLayerAbstract.Value.CurrentLayerName;
            isFirstInput = true;

            targetInput.onValueChanged.AsObservable()
                .Subscribe(value =>
                {
                    // On the first event Execute comes before UpdateNewStr, so the command is
                    // invoked and recorded before it receives any new text.
                    if (isFirstInput == true)
                    {
                        CommandManager.Instance.Execute(command);
                    }
                    if (value != preStr)
                    {
                        command.UpdateNewStr(value);
                    }
                    isFirstInput = false;
                })
                .AddTo(disposables);
        }

    }

    /// <summary>
    /// Handler for the Y position field. The explicitly typed System.IDisposable loop variable
    /// behaves the same as var in the other handlers.
    /// </summary>
    public class LayerPosYEditCommandHandler : LayerPropertyEditorCommandHandlerAbstract
    {
        public override void SelectInput()
        {
            foreach (System.IDisposable dis in disposables)
            {
                dis.Dispose();
            }

            // A new command is made for each selection, so earlier sessions keep their own
            // recorded strings on the undo stack.
            LayerPosYEditCommand command = new LayerPosYEditCommand(
                            layerPropertyEditor.TargetLayerAbstract.Value.CurrentGuid,
                            layerPropertyEditor.TargetLayerAbstract.Value.CurrentLayerName,
                            togglePropertyGroup,
                            layerStructureManager,
                            targetInput);

            preStr = layerPropertyEditor.TargetLayerAbstract.Value.CurrentLayerName;
            isFirstInput = true;

            targetInput.onValueChanged.AsObservable()
                .Subscribe(value =>
                {
                    // isFirstInput is a field, not a local, so a later SelectInput resets it for
                    // the new subscription.
                    if (isFirstInput == true)
                    {
                        CommandManager.Instance.Execute(command);
                    }
                    if (value != preStr)
                    {
                        command.UpdateNewStr(value);
                    }
                    // Cleared after the first event whether or not the value differed from preStr,
                    // so Execute is not repeated within a session.
                    isFirstInput = false;
                })
                .AddTo(disposables);
        }

    }

    /// <summary>
    /// Handler for the Z position field.
    /// </summary>
    public class LayerPosZEditCommandHandler : LayerPropertyEditorCommandHandlerAbstract
    {
        public override void SelectInput()
        {
            foreach (System.IDisposable dis in disposables)
            {
                dis.Dispose();
            }

            LayerPosZEditCommand command = new LayerPosZEditCommand(
                            layerPropertyEditor.TargetLayerAbstract.Value.CurrentGuid,
                            layerPropertyEditor.TargetLayerAbstract.Value.CurrentLayerName,
                            togglePropertyGroup,
                            layerStructureManager,
                            targetInput);

            preStr = layerPropertyEditor.TargetLayerAbstract.Value.CurrentLayerName;
            isFirstInput = true;

            // Only a text change fires this observable, so a session in which the text never
            // changes creates no undo entry.
            targetInput.onValueChanged.AsObservable()
                .Subscribe(value =>
                {
                    if (isFirstInput == true)
                    {
                        CommandManager.Instance.Execute(command);
                    }
                    // Text returned to exactly preStr is not forwarded, and the command keeps the
                    // last differing value it received.
                    if (value != preStr)
                    {
                        command.UpdateNewStr(value);
                    }
                    isFirstInput = false;
                })
                .AddTo(disposables);
        }

    }
    /// <summary>
    /// Handler for the rect mask bottom field.
    /// </summary>
    public class LayerRectMaskBottomEditCommandHandler : LayerPropertyEditorCommandHandlerAbstract
    {
        public override void SelectInput()
        {
            foreach (System.IDisposable dis in disposables)
            {
                dis.Dispose();
            }

            LayerRectMaskBottomEditCommand command = new LayerRectMaskBottomEditCommand(
                            layerPropertyEditor.TargetLayerAbstract.Value.CurrentGuid,
                            layerPropertyEditor.TargetLayerAbstract.Value.CurrentLayerName,
                            togglePropertyGroup,
                            layerStructureManager,
                            targetInput);

            preStr = layerPropertyEditor.TargetLayerAbstract.Value.CurrentLayerName;
            isFirstInput = true;

            targetInput.onValueChanged.AsObservable()
                .Subscribe(value =>
                {
                    if (isFirstInput == true)
                    {
                        // Through CommandManager.Execute this command counts toward the 30-entry
                        // undo limit, and the oldest entry is dropped once that limit is exceeded.
                        CommandManager.Instance.Execute(command);
                    }
                    if (value != preStr)
                    {
                        command.UpdateNewStr(value);
                    }
                    isFirstInput = false;
                })
                .AddTo(disposables);
        }

    }
    /// <summary>
    /// Handler for the rect mask left field. Same flow: dispose, build the command, record preStr,
    /// subscribe.
    /// </summary>
    public class LayerRectMaskLeftEditCommandHandler : LayerPropertyEditorCommandHandlerAbstract
    {
        public override void SelectInput()
        {
            foreach (System.IDisposable dis in disposables)
            {
                dis.Dispose();
            }

            LayerRectMaskLeftEditCommand command = new LayerRectMaskLeftEditCommand(
                            layerPropertyEditor.TargetLayerAbstract.Value.CurrentGuid,
                            layerPropertyEditor.TargetLayerAbstract.Value.CurrentLayerName,
                            togglePropertyGroup,
                            layerStructureManager,
                            targetInput);

            preStr = layerPropertyEditor.TargetLayerAbstract.Value.CurrentLayerName;
            isFirstInput = true;

            targetInput.onValueChanged.AsObservable()
                .Subscribe(value =>
                {
                    if (isFirstInput == true)
                    {
                        // Only the first value change reaches this call, because isFirstInput is
                        // set false at the end of the callback.
                        CommandManager.Instance.Execute(command);
                    }
                    if (value != preStr)
                    {
                        command.UpdateNewStr(value);
                    }
                    isFirstInput = false;
                })
                .AddTo(disposables);
        }

    }
    /// <summary>
    /// Handler for the rect mask right field.
    /// </summary>
    public class LayerRectMaskRightEditCommandHandler : LayerPropertyEditorCommandHandlerAbstract
    {
        public override void SelectInput()
        {
            foreach (System.IDisposable dis in disposables)
            {
                dis.Dispose();
            }

            LayerRectMaskRightEditCommand command = new LayerRectMaskRightEditCommand(
                            layerPropertyEditor.TargetLayerAbstract.Value.CurrentGuid,
                            layerPropertyEditor.TargetLayerAbstract.Value.CurrentLayerName,
                            togglePropertyGroup,
                            layerStructureManager,
                            targetInput);

            preStr = layerPropertyEditor.TargetLayerAbstract.Value.CurrentLayerName;
            isFirstInput = true;

            // Each keystroke that changes the field's text arrives here with the full current
            // string, not just the typed character.
            targetInput.onValueChanged.AsObservable()
                .Subscribe(value =>
                {
                    if (isFirstInput == true)
                    {
                        CommandManager.Instance.Execute(command);
                    }
                    if (value != preStr)
                    {
                        command.UpdateNewStr(value);
                    }
                    isFirstInput = false;
                })
                .AddTo(disposables);
        }

    }
    /// <summary>
    /// Drives LayerRectMaskSoftXEditCommand, whose Undo and Redo parse the strings as integers into
    /// the x component of the softness.
    /// </summary>
    public class LayerRectMaskSoftXEditCommandHandler : LayerPropertyEditorCommandHandlerAbstract
    {
        public override void SelectInput()
        {
            foreach (System.IDisposable dis in disposables)
            {
                dis.Dispose();
            }

            LayerRectMaskSoftXEditCommand command = new LayerRectMaskSoftXEditCommand(
                            layerPropertyEditor.TargetLayerAbstract.Value.CurrentGuid,
                            layerPropertyEditor.TargetLayerAbstract.Value.CurrentLayerName,
                            togglePropertyGroup,
                            layerStructureManager,
                            targetInput);

            preStr = layerPropertyEditor.TargetLayerAbstract.Value.CurrentLayerName;
            isFirstInput = true;

            targetInput.onValueChanged.AsObservable()
                .Subscribe(value =>
                {
                    if (isFirstInput == true)
                    {
                        CommandManager.Instance.Execute(command);
                    }
                    // Example: preStr "4", typed "48": Execute runs, then UpdateNewStr("48"). Undo
                    // later parses "4" back into x.
                    if (value != preStr)
                    {
                        command.UpdateNewStr(value);
                    }
                    isFirstInput = false;
                })
                .AddTo(disposables);
        }

    }
    /// <summary>
    /// Drives LayerRectMaskSoftYEditCommand, which applies the parsed integer to the y component of
    /// the softness.
    /// </summary>
    public class LayerRectMaskSoftYEditCommandHandler : LayerPropertyEditorCommandHandlerAbstract
    {
        public override void SelectInput()
        {
            foreach (System.IDisposable dis in disposables)
            {
                dis.Dispose();
            }

            LayerRectMaskSoftYEditCommand command = new LayerRectMaskSoftYEditCommand(
                            layerPropertyEditor.TargetLayerAbstract.Value.CurrentGuid,
                            layerPropertyEditor.TargetLayerAbstract.Value.CurrentLayerName,
                            togglePropertyGroup,
                            layerStructureManager,
                            targetInput);

            preStr = layerPropertyEditor.TargetLayerAbstract.Value.CurrentLayerName;
            isFirstInput = true;

            targetInput.onValueChanged.AsObservable()
                .Subscribe(value =>
                {
                    if (isFirstInput == true)
                    {
                        // Invoking the command and recording it happen together inside
                        // CommandManager.Execute.
                        CommandManager.Instance.Execute(command);
                    }
                    if (value != preStr)
                    {
                        command.UpdateNewStr(value);
                    }
                    isFirstInput = false;
                })
                .AddTo(disposables);
        }
        
    }
    /// <summary>
    /// Drives LayerRectMaskTopEditCommand, which writes the parsed float into the w component of
    /// the padding vector.
    /// </summary>
    public class LayerRectMaskTopEditCommandHandler : LayerPropertyEditorCommandHandlerAbstract
    {
        public override void SelectInput()
        {
            foreach (System.IDisposable dis in disposables)
            {
                dis.Dispose();
            }

            LayerRectMaskTopEditCommand command = new LayerRectMaskTopEditCommand(
                            layerPropertyEditor.TargetLayerAbstract.Value.CurrentGuid,
                            layerPropertyEditor.TargetLayerAbstract.Value.CurrentLayerName,
                            togglePropertyGroup,
                            layerStructureManager,
                            targetInput);

            preStr = layerPropertyEditor.TargetLayerAbstract.Value.CurrentLayerName;
            isFirstInput = true;

            targetInput.onValueChanged.AsObservable()
                .Subscribe(value =>
                {
                    if (isFirstInput == true)
                    {
                        CommandManager.Instance.Execute(command);
                    }
                    // The string comparison is ordinal text equality, so "5" and "5.0" count as
                    // different values.
                    if (value != preStr)
                    {
                        command.UpdateNewStr(value);
                    }
                    isFirstInput = false;
                })
                .AddTo(disposables);
        }


    }
    /// <summary>
    /// Drives LayerRotXEditCommand, which sets the x component of the layer's canvas rotation.
    /// </summary>
    public class LayerRotXEditCommandHandler : LayerPropertyEditorCommandHandlerAbstract
    {
        public override void SelectInput()
        {
            foreach (System.IDisposable dis in disposables)
            {
                dis.Dispose();
            }

            LayerRotXEditCommand command = new LayerRotXEditCommand(
                            layerPropertyEditor.TargetLayerAbstract.Value.CurrentGuid,
                            layerPropertyEditor.TargetLayerAbstract.Value.CurrentLayerName,
                            togglePropertyGroup,
                            layerStructureManager,
                            targetInput);

            preStr = layerPropertyEditor.TargetLayerAbstract.Value.CurrentLayerName;
            isFirstInput = true;

            targetInput.onValueChanged.AsObservable()
                .Subscribe(value =>
                {
                    // Execute also calls NodeEditorCommandManager.Instance.SetInactive, so undo
                    // shortcuts go to this manager after the first edit.
                    if (isFirstInput == true)
                    {
                        CommandManager.Instance.Execute(command);
                    }
                    if (value != preStr)
                    {
                        command.UpdateNewStr(value);
                    }
                    isFirstInput = false;
                })
                .AddTo(disposables);
        }
    }
    /// <summary>
    /// Drives LayerRotYEditCommand, which sets the y component of the canvas rotation.
    /// </summary>
    public class LayerRotYEditCommandHandler : LayerPropertyEditorCommandHandlerAbstract
    {
        public override void SelectInput()
        {
            foreach (System.IDisposable dis in disposables)
            {
                dis.Dispose();
            }

            LayerRotYEditCommand command = new LayerRotYEditCommand(
                            layerPropertyEditor.TargetLayerAbstract.Value.CurrentGuid,
                            layerPropertyEditor.TargetLayerAbstract.Value.CurrentLayerName,
                            togglePropertyGroup,
                            layerStructureManager,
                            targetInput);

            preStr = layerPropertyEditor.TargetLayerAbstract.Value.CurrentLayerName;
            isFirstInput = true;

            targetInput.onValueChanged.AsObservable()
                .Subscribe(value =>
                {
                    if (isFirstInput == true)
                    {
                        CommandManager.Instance.Execute(command);
                    }
                    if (value != preStr)
                    {
                        command.UpdateNewStr(value);
                    }
                    isFirstInput = false;
                })
                .AddTo(disposables);
        }
    }
    /// <summary>
    /// Drives LayerRotZEditCommand, which sets the z component of the canvas rotation.
    /// </summary>
    public class LayerRotZEditCommandHandler : LayerPropertyEditorCommandHandlerAbstract
    {
        public override void SelectInput()
        {
            foreach (System.IDisposable dis in disposables)
            {
                dis.Dispose();
            }

            LayerRotZEditCommand command = new LayerRotZEditCommand(
                            layerPropertyEditor.TargetLayerAbstract.Value.CurrentGuid,
                            layerPropertyEditor.TargetLayerAbstract.Value.CurrentLayerName,
                            togglePropertyGroup,
                            layerStructureManager,
                            targetInput);

            preStr = layerPropertyEditor.TargetLayerAbstract.Value.CurrentLayerName;
            isFirstInput = true;

            targetInput.onValueChanged.AsObservable()
                .Subscribe(value =>
                {
                    if (isFirstInput == true)
                    {
                        CommandManager.Instance.Execute(command);
                    }
                    if (value != preStr)
                    {
                        command.UpdateNewStr(value);
                    }
                    isFirstInput = false;
                })
                .AddTo(disposables);
        }
    }

    /// <summary>
    /// Drives LayerScaleXEditCommand, which sets the x component of the canvas scale.
    /// </summary>
    public class LayerScaleXEditCommandHandler : LayerPropertyEditorCommandHandlerAbstract
    {
        public override void SelectInput()
        {
            foreach (System.IDisposable dis in disposables)
            {
                dis.Dispose();
            }

            LayerScaleXEditCommand command = new LayerScaleXEditCommand(
                            layerPropertyEditor.TargetLayerAbstract.Value.CurrentGuid,
                            layerPropertyEditor.TargetLayerAbstract.Value.CurrentLayerName,
                            togglePropertyGroup,
                            layerStructureManager,
                            targetInput);

            preStr = layerPropertyEditor.TargetLayerAbstract.Value.CurrentLayerName;
            isFirstInput = true;

            targetInput.onValueChanged.AsObservable()
                .Subscribe(value =>
                {
                    if (isFirstInput == true)
                    {
                        CommandManager.Instance.Execute(command);
                    }
                    if (value != preStr)
                    {
                        command.UpdateNewStr(value);
                    }
                    isFirstInput = false;
                })
                .AddTo(disposables);
        }
    }
    /// <summary>
    /// Drives LayerScaleYEditCommand, which sets the y component of the canvas scale.
    /// </summary>
    public class LayerScaleYEditCommandHandler : LayerPropertyEditorCommandHandlerAbstract
    {
        public override void SelectInput()
        {
            foreach (System.IDisposable dis in disposables)
            {
                dis.Dispose();
            }

            LayerScaleYEditCommand command = new LayerScaleYEditCommand(
                            layerPropertyEditor.TargetLayerAbstract.Value.CurrentGuid,
                            layerPropertyEditor.TargetLayerAbstract.Value.CurrentLayerName,
                            togglePropertyGroup,
                            layerStructureManager,
                            targetInput);

            preStr = layerPropertyEditor.TargetLayerAbstract.Value.CurrentLayerName;
            isFirstInput = true;

            targetInput.onValueChanged.AsObservable()
                .Subscribe(value =>
                {
                    if (isFirstInput == true)
                    {
                        CommandManager.Instance.Execute(command);
                    }
                    if (value != preStr)
                    {
                        // Later events only update the command's new string. Redo reads that
                        // string, so it restores the last differing text typed in the session.
                        command.UpdateNewStr(value);
                    }
                    isFirstInput = false;
                })
                .AddTo(disposables);
        }
    }
}
