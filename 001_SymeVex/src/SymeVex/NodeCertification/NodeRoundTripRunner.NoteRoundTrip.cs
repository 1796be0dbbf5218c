/*
 * Certifies sticky notes by building a scratch project and checking the note's behaviour live,
 * through a save and reload, through an undo snapshot, and in the node search index. A note, a
 * FloatModule neighbour and an IntModule are created in the scratch project. The run checks their
 * stacking order, how auto layout treats them, the note's frame enclosure, its bound properties
 * and UI parts, and the clamping of out-of-range values. Results go into the shared report;
 * Require calls stop the run, while Check calls record a result and go on. The finally block
 * deletes any scratch project still registered and makes the caller's project active again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using SymeVex.Localization;
using SymeVex.ModularSystemV2;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.NodeCertification {
    public partial class NodeRoundTripRunner : MonoBehaviour {
        /// <summary>
        /// Each step waits a few frames after creating modules or changing properties, so generated
        /// nodes exist and styles are applied before the checks read them.
        /// </summary>
        private async UniTask RunStickyNoteRoundTrip() {
            var edgeManager = EdgeManager.instance;
            var projectManager = edgeManager.projectManager;
            var serializer = edgeManager.NodeProjectSerializer;
            var connectionManager = edgeManager.connectionManager;
            // Remembered so it can be made active again during teardown, whatever state the run
            // ends in.
            var originalProject = projectManager.ActiveProject;
            // Kept nullable so the finally block knows which scratch projects still need deleting.
            NodeProject sourceProject = null;
            NodeProject loadedProject = null;

            try {
                sourceProject = projectManager.CreateNewProject($"NoteRT_Source_{DateTime.UtcNow:HHmmss}");
                var note = ModuleFactory.instance.CreateModule<StickyNoteModule>();
                RequireUnityObject(note, "StickyNoteModule creation returned null.");
                await UniTask.DelayFrame(3);
                RequireGeneratedNode(note, "StickyNoteModule");
                report.AddPass("Note.Create");
                CheckEqual("Note.Live.InputPorts", 0, note.GeneratedNode.GetInputPorts().Count);
                CheckEqual("Note.Live.OutputPorts", 0, note.GeneratedNode.GetOutputPorts().Count);
                CheckEqual("Note.Live.ParticipatesInAutoLayout", false, note.ParticipatesInAutoLayout);
                // Index 0 is the first child of the node container, which UI Toolkit draws beneath
                // later siblings, so the note sits behind other nodes.
                CheckEqual("Note.Live.SentToBack", 0,
                    sourceProject.nodeContainer.IndexOf(note.GeneratedNode));

                var neighbour = ModuleFactory.instance.CreateModule<FloatModule>();
                RequireUnityObject(neighbour, "Neighbour FloatModule creation returned null.");
                await UniTask.DelayFrame(3);
                RequireGeneratedNode(neighbour, "Neighbour FloatModule");
                // A node created after the note must land above it, so the note's index must stay
                // lower.
                CheckEqual("Note.Live.BehindNewerNode", true,
                    sourceProject.nodeContainer.IndexOf(note.GeneratedNode)
                    < sourceProject.nodeContainer.IndexOf(neighbour.GeneratedNode));

                // The neighbour is offset by 12 and the IntModule by 24 from this anchor, so all
                // three nodes overlap and layout has something to move.
                var noteAnchor = new Vector2(640f, 480f);
                note.GeneratedNode.SetPosition(noteAnchor);
                neighbour.GeneratedNode.SetPosition(noteAnchor + new Vector2(12f, 12f));

                var overlapping = ModuleFactory.instance.CreateModule<IntModule>();
                RequireUnityObject(overlapping,
                    "Overlapping IntModule creation returned null.");
                await UniTask.DelayFrame(3);
                RequireGeneratedNode(overlapping, "Overlapping IntModule");
                overlapping.GeneratedNode.SetPosition(noteAnchor + new Vector2(24f, 24f));
                await UniTask.DelayFrame(3);

                // Positions are captured before Tidy, so the next check can pass if either
                // non-note node moved.
                var neighbourBeforeTidy = neighbour.GeneratedNode.GetPosition();
                var overlappingBeforeTidy = overlapping.GeneratedNode.GetPosition();
                NodeAutoLayout.Tidy(sourceProject);
                await UniTask.DelayFrame(3);
                // The note does not take part in auto layout, so it must stay exactly at the
                // anchor.
                CheckEqual("Note.AutoLayout.TidyKeepsNote", noteAnchor,
                    note.GeneratedNode.GetPosition());
                CheckEqual("Note.AutoLayout.TidyMovedOtherNodes", true,
                    neighbour.GeneratedNode.GetPosition() != neighbourBeforeTidy
                    || overlapping.GeneratedNode.GetPosition()
                        != overlappingBeforeTidy);

                // Positions are captured again, because Tidy has already moved them.
                var neighbourBeforeArrange = neighbour.GeneratedNode.GetPosition();
                var overlappingBeforeArrange = overlapping.GeneratedNode.GetPosition();
                NodeAutoLayout.Arrange(sourceProject);
                await UniTask.DelayFrame(3);
                CheckEqual("Note.AutoLayout.ArrangeKeepsNote", noteAnchor,
                    note.GeneratedNode.GetPosition());
                CheckEqual("Note.AutoLayout.ArrangeMovedOtherNodes", true,
                    neighbour.GeneratedNode.GetPosition() != neighbourBeforeArrange
                    || overlapping.GeneratedNode.GetPosition()
                        != overlappingBeforeArrange);

                note.size.Value = new Vector2(WideNoteWidth, 600f);
                await UniTask.DelayFrame(3);
                // Reads resolvedStyle rather than the inline style, so any max-width rule would
                // show up here as a smaller width.
                CheckFloat("Note.Size.NoMaxWidth", WideNoteWidth,
                    note.GeneratedNode.resolvedStyle.width);

                // The neighbour is placed within the widened note's area. The IntModule goes far
                // to the right, so it overhangs the note's edge.
                neighbour.GeneratedNode.SetPosition(noteAnchor + new Vector2(40f, 60f));
                overlapping.GeneratedNode.SetPosition(noteAnchor + new Vector2(1180f, 60f));
                await UniTask.DelayFrame(3);
                // The frame test needs the note's own node left out of the enclosed set as well.
                var enclosed = note.EnclosedNodes();
                CheckEqual("Note.Frame.EnclosesInsideNode", true,
                    enclosed.Contains(neighbour.GeneratedNode));
                CheckEqual("Note.Frame.SkipsOverhangingNode", false,
                    enclosed.Contains(overlapping.GeneratedNode));
                CheckEqual("Note.Frame.SkipsItself", false,
                    enclosed.Contains(note.GeneratedNode));

                note.text.Value = ExpectedNoteText;
                note.colorIndex.Value = 3;
                note.size.Value = new Vector2(ExpectedNoteWidth, ExpectedNoteHeight);
                await UniTask.DelayFrame(3);

                // Fetched by element name; the same label is reused later to check the placeholder
                // and font size.
                var liveLabel = note.GeneratedNode.Q<Label>("StickyNoteBody");
                RequireNotNull(liveLabel, "Sticky note body label was not found.");
                CheckEqual("Note.Live.BodyLabelText", ExpectedNoteText, liveLabel.text);
                var liveSize = NoteViewSize(note);
                CheckFloat("Note.Live.ViewWidth", ExpectedNoteWidth, liveSize.x);
                CheckFloat("Note.Live.ViewHeight", ExpectedNoteHeight, liveSize.y);

                var liveChips = note.GeneratedNode
                    .Query<VisualElement>("StickyNoteColorChip")
                    .ToList();
                CheckEqual("Note.Live.ColorChipCount", StickyNoteTheme.Papers.Length,
                    liveChips.Count);
                // Mismatches are folded into one flag, so a wrong palette gives a single failed
                // check instead of one per chip.
                var chipsPaintPalette = true;
                for (var i = 0; i < liveChips.Count; i++) {
                    if (liveChips[i].style.backgroundColor.value
                        != StickyNoteTheme.Paper(i)) {
                        chipsPaintPalette = false;
                    }
                }

                CheckEqual("Note.Live.ColorChipPalette", true, chipsPaintPalette);
                CheckNotNull("Note.Live.ResizeGrip",
                    note.GeneratedNode.Q<VisualElement>("StickyNoteResizeGrip"));
                CheckEqual("Note.Live.PaperFollowsColorIndex",
                    StickyNoteTheme.Paper(3),
                    note.GeneratedNode.style.backgroundColor.value);

                // The edit field and the text property must mirror each other in both directions,
                // which the next two checks test.
                var editField = note.GeneratedNode.Q<TextField>("StickyNoteEdit");
                RequireNotNull(editField, "Sticky note edit field was not found.");

                editField.value = TypedNoteText;
                CheckEqual("Note.Edit.TypingReachesProperty", TypedNoteText,
                    note.text.Value);
                note.text.Value = ExternalNoteText;
                CheckEqual("Note.Edit.ExternalUpdateReachesField", ExternalNoteText,
                    editField.value);

                // A null assignment must become an empty string, and the label then shows the
                // localized placeholder instead of blank text.
                note.text.Value = null;
                CheckEqual("Note.Text.NullNormalized", "", note.text.Value);
                CheckEqual("Note.Text.NullShowsPlaceholder", Loc.T("Double-click to edit"),
                    liveLabel.text);

                // The expected text is restored before saving, so the serialized data and the
                // later comparisons carry it.
                note.text.Value = ExpectedNoteText;
                await UniTask.DelayFrame(2);
                CheckEqual("Note.Edit.RestoredBeforeSave", ExpectedNoteText, editField.value);

                // Two full laps past index 3 must wrap back to 3 in the property, in the saved
                // data and in the paper colour.
                note.colorIndex.Value = 3 + StickyNoteTheme.Papers.Length * 2;
                CheckEqual("Note.ColorIndex.NormalizedProperty", 3,
                    note.colorIndex.Value);
                CheckEqual("Note.ColorIndex.NormalizedOnSave", 3,
                    ((StickyNoteModule.StickyNoteData)note.GetModuleData()).colorIndex);
                CheckEqual("Note.ColorIndex.NormalizedPaper", StickyNoteTheme.Paper(3),
                    note.GeneratedNode.style.backgroundColor.value);

                CheckNotNull("Note.Live.Toolbar",
                    note.GeneratedNode.Q<VisualElement>("StickyNoteToolbar"));
                CheckEqual("Note.Live.OpacityStepCount", StickyNoteTheme.OpacitySteps.Length,
                    note.GeneratedNode.Query<VisualElement>("StickyNoteOpacityStep")
                        .ToList().Count);
                CheckEqual("Note.Live.FontSizeStepCount", StickyNoteTheme.FontSizeSteps.Length,
                    note.GeneratedNode.Query<VisualElement>("StickyNoteFontSizeStep")
                        .ToList().Count);

                // Opacity is checked as the alpha of the paper colour for index 3, and font size
                // as the body label's inline style.
                note.opacity.Value = ExpectedNoteOpacity;
                note.fontSize.Value = ExpectedNoteFontSize;
                await UniTask.DelayFrame(2);
                CheckEqual("Note.Opacity.PaperAlpha",
                    StickyNoteTheme.Paper(3, ExpectedNoteOpacity),
                    note.GeneratedNode.style.backgroundColor.value);
                CheckFloat("Note.FontSize.Label", ExpectedNoteFontSize, liveLabel.style.fontSize.value.value);

                // This snapshot is the baseline for both the reload and the second-save
                // comparison.
                var sourceData = serializer.SerializeProject(sourceProject);
                report.AddPass("Note.Serialized");

                // Connections are cleared while the source is active. The caller's project is then
                // restored before the delete, so the deleted project is never the active one.
                projectManager.SetActiveProject(sourceProject);
                connectionManager.ClearAllConnections();
                projectManager.SetActiveProject(originalProject);
                Require(projectManager.DeleteProject(sourceProject),
                    "The note source project could not be deleted before load.");
                // Nulled so the finally block does not try to delete it again.
                sourceProject = null;
                await UniTask.DelayFrame(3);

                // Loads from the data serialized earlier, so every loaded value can only come from
                // the saved form.
                loadedProject = await serializer.LoadProject(sourceData);
                RequireNotNull(loadedProject, "NodeProjectSerializer returned a null loaded note project.");
                // Gives the loaded modules ten frames to build their nodes and apply restored
                // styles.
                await UniTask.DelayFrame(10);

                var loadedNote = FindModule<StickyNoteModule>(loadedProject);
                RequireNotNull(loadedNote, "Loaded project has no StickyNoteModule.");
                RequireGeneratedNode(loadedNote, "Loaded StickyNoteModule");
                CheckEqual("Note.Loaded.Text", ExpectedNoteText, loadedNote.text.Value);
                CheckEqual("Note.Loaded.ColorIndex", 3, loadedNote.colorIndex.Value);
                CheckFloat("Note.Loaded.Width", ExpectedNoteWidth, loadedNote.size.Value.x);
                CheckFloat("Note.Loaded.Height", ExpectedNoteHeight, loadedNote.size.Value.y);
                CheckFloat("Note.Loaded.Opacity", ExpectedNoteOpacity, loadedNote.opacity.Value);
                CheckFloat("Note.Loaded.FontSize", ExpectedNoteFontSize, loadedNote.fontSize.Value);
                CheckEqual("Note.Loaded.PaperAlpha",
                    StickyNoteTheme.Paper(3, ExpectedNoteOpacity),
                    loadedNote.GeneratedNode.style.backgroundColor.value);
                CheckEqual("Note.Loaded.InputPorts", 0, loadedNote.GeneratedNode.GetInputPorts().Count);
                CheckEqual("Note.Loaded.OutputPorts", 0, loadedNote.GeneratedNode.GetOutputPorts().Count);

                var loadedBody = loadedNote.GeneratedNode.Q<Label>("StickyNoteBody");
                RequireNotNull(loadedBody, "Loaded sticky note body label was not found.");
                CheckEqual("Note.Loaded.BodyLabelText", ExpectedNoteText, loadedBody.text);
                var loadedSize = NoteViewSize(loadedNote);
                CheckFloat("Note.Loaded.ViewWidth", ExpectedNoteWidth, loadedSize.x);
                CheckFloat("Note.Loaded.ViewHeight", ExpectedNoteHeight, loadedSize.y);

                var loadedNeighbour = FindModule<FloatModule>(loadedProject);
                RequireNotNull(loadedNeighbour, "Loaded project has no neighbour FloatModule.");
                RequireGeneratedNode(loadedNeighbour, "Loaded neighbour FloatModule");
                // Stacking order must survive the reload, with the note still behind the other
                // node.
                CheckEqual("Note.Loaded.BehindOtherNode", true,
                    loadedProject.nodeContainer.IndexOf(loadedNote.GeneratedNode)
                    < loadedProject.nodeContainer.IndexOf(loadedNeighbour.GeneratedNode));

                // The snapshot is taken twice, as JSON and as the base data type, because
                // ApplyLiveData takes both; it works like an undo state.
                var undoJson = JsonUtility.ToJson(loadedNote.GetModuleData());
                var undoBase = JsonUtility.FromJson<PolymorphicModuleData>(undoJson);
                // All five note properties are changed, so the restore has to bring back each one.
                loadedNote.text.Value = "edited after load";
                // The modulo keeps the index valid whatever the palette length.
                loadedNote.colorIndex.Value = 4 % StickyNoteTheme.Papers.Length;
                loadedNote.size.Value = new Vector2(324f, 218f);
                loadedNote.opacity.Value = 0.9f;
                loadedNote.fontSize.Value = 32f;
                await UniTask.DelayFrame(2);
                loadedNote.ApplyLiveData(undoBase, undoJson);
                await UniTask.DelayFrame(2);

                CheckFloat("Note.Undo.Opacity", ExpectedNoteOpacity, loadedNote.opacity.Value);
                CheckFloat("Note.Undo.FontSize", ExpectedNoteFontSize,
                    loadedNote.fontSize.Value);
                CheckEqual("Note.Undo.Text", ExpectedNoteText, loadedNote.text.Value);
                CheckEqual("Note.Undo.ColorIndex", 3, loadedNote.colorIndex.Value);
                CheckFloat("Note.Undo.Width", ExpectedNoteWidth, loadedNote.size.Value.x);
                CheckFloat("Note.Undo.Height", ExpectedNoteHeight, loadedNote.size.Value.y);
                var undoBody = loadedNote.GeneratedNode.Q<Label>("StickyNoteBody");
                RequireNotNull(undoBody, "Sticky note body label was lost after undo.");
                CheckEqual("Note.Undo.BodyLabelText", ExpectedNoteText, undoBody.text);
                var undoSize = NoteViewSize(loadedNote);
                CheckFloat("Note.Undo.ViewWidth", ExpectedNoteWidth, undoSize.x);
                CheckFloat("Note.Undo.ViewHeight", ExpectedNoteHeight, undoSize.y);

                var loadedData = serializer.SerializeProject(loadedProject);
                // After the undo, saving the loaded project must give the same data as the first
                // save, so nothing was lost or added on the way.
                CompareSerializedProjects(sourceData, loadedData, "Note.SecondSave");

                // A 1 by 1 size must clamp to 120 by 70 in the property, in the inline view size
                // and in the saved data alike.
                loadedNote.size.Value = new Vector2(1f, 1f);
                await UniTask.DelayFrame(2);
                CheckFloat("Note.Resize.ClampPropertyWidth", 120f,
                    loadedNote.size.Value.x);
                CheckFloat("Note.Resize.ClampPropertyHeight", 70f,
                    loadedNote.size.Value.y);
                var clampedViewSize = NoteViewSize(loadedNote);
                CheckFloat("Note.Resize.ClampViewWidth", 120f,
                    clampedViewSize.x);
                CheckFloat("Note.Resize.ClampViewHeight", 70f,
                    clampedViewSize.y);
                var clampedData = (StickyNoteModule.StickyNoteData)loadedNote.GetModuleData();
                CheckFloat("Note.Resize.ClampSavedWidth", 120f,
                    clampedData.width);
                CheckFloat("Note.Resize.ClampSavedHeight", 70f,
                    clampedData.height);

                // Taking one from the bit pattern of 120f gives the largest float just below 120.
                // Equality is checked exactly, not with a tolerance, so the clamp must produce
                // exactly 120.
                var nearMinFloat = BitConverter.Int32BitsToSingle(
                    BitConverter.SingleToInt32Bits(120f) - 1);
                loadedNote.size.Value = new Vector2(nearMinFloat, 70f);
                await UniTask.DelayFrame(2);
                CheckEqual("Note.Resize.NearMinNormalizedExactly",
                    120f, loadedNote.size.Value.x);

                // Opacity has a lower limit of 0.1, and NaN must fall back to full opacity 1
                // rather than being clamped.
                loadedNote.opacity.Value = 0f;
                await UniTask.DelayFrame(2);
                CheckFloat("Note.Opacity.ClampMin", 0.1f,
                    loadedNote.opacity.Value);

                loadedNote.opacity.Value = float.NaN;
                await UniTask.DelayFrame(2);
                CheckFloat("Note.Opacity.NaNToDefault", 1f,
                    loadedNote.opacity.Value);

                // Font size has an upper limit of 96.
                loadedNote.fontSize.Value = 1000f;
                await UniTask.DelayFrame(2);
                CheckFloat("Note.FontSize.ClampMax", 96f,
                    loadedNote.fontSize.Value);

                // Two saves in a row must match, so clamped values stay put and a save does not
                // change them further.
                var savedClamped = serializer.SerializeProject(loadedProject);
                var savedClampedAgain = serializer.SerializeProject(loadedProject);
                CompareSerializedProjects(
                    savedClamped, savedClampedAgain, "Note.SaveStableAfterClamp");

                var noteInfo = NodeLibrary.GetNodeInfoByType(typeof(StickyNoteModule));
                RequireNotNull(noteInfo, "NodeLibrary has no NodeInfo for StickyNoteModule.");
                // A made-up alias that no real node should match. It is added to the note type's
                // info, the index is rebuilt, the search is checked, and then the alias is removed
                // and the index rebuilt again so it does not linger.
                const string probeAlias = "zzzaliasprobe";
                noteInfo.SearchAliases.Add(probeAlias);
                NodeSearch.BuildIndex(projectManager);
                CheckEqual("Search.AliasPathIsConsulted", true,
                    NodeSearch.Find(probeAlias).Any(h => h.Module == loadedNote));
                noteInfo.SearchAliases.Remove(probeAlias);
                NodeSearch.BuildIndex(projectManager);

                // Searching the type's display name must find the loaded note. That same hit is
                // then checked for its project, breadcrumb and matched term.
                var noteHits = NodeSearch.Find("Sticky Note");
                CheckEqual("Search.ByTypeName", true,
                    noteHits.Any(h => h.Module == loadedNote));
                // Expects the loaded note to be found through one of its parameter values, not its
                // type name.
                CheckEqual("Search.ByParameterValue", true,
                    NodeSearch.Find("second line")
                        .Any(h => h.Module == loadedNote));
                CheckEqual("Search.NoFalsePositive", false,
                    NodeSearch.Find("zzz_no_such_node_zzz")
                        .Any(h => h.Module == loadedNote));
                var noteHit = noteHits.FirstOrDefault(h => h.Module == loadedNote);
                RequireNotNull(noteHit, "Search hit for the loaded note was not found.");
                CheckEqual("Search.HitProjectIsLoaded", true,
                    noteHit.Project == loadedProject);
                // An empty breadcrumb means the note sits at the project root, not inside a nested
                // group.
                CheckEqual("Search.HitBreadcrumbAtRoot", "", noteHit.Breadcrumb);
                CheckEqual("Search.HitMatchedTerm", "Sticky Note", noteHit.MatchedTerm);
                // Clears the index so later runs do not search stale entries from this project.
                NodeSearch.ClearIndex();

                report.AddPass("Note.RoundTrip.Complete");
            }
            finally {
                // Each scratch project still registered is torn down the same way as before the
                // load: clear its connections while it is active, make the caller's project active
                // again, then delete it.
                if (loadedProject != null && projectManager.Projects.Contains(loadedProject)) {
                    projectManager.SetActiveProject(loadedProject);
                    connectionManager.ClearAllConnections();
                    projectManager.SetActiveProject(originalProject);
                    projectManager.DeleteProject(loadedProject);
                }
                if (sourceProject != null && projectManager.Projects.Contains(sourceProject)) {
                    projectManager.SetActiveProject(sourceProject);
                    connectionManager.ClearAllConnections();
                    projectManager.SetActiveProject(originalProject);
                    projectManager.DeleteProject(sourceProject);
                }
                // Restores the caller's project only if it still exists, then waits two frames for
                // the teardown to settle.
                if (originalProject != null && projectManager.Projects.Contains(originalProject)) {
                    projectManager.SetActiveProject(originalProject);
                }
                await UniTask.DelayFrame(2);
            }
        }

        /// <summary>
        /// Reads the inline style the note writes, not the resolved layout, so it shows the size
        /// the module applied itself whether or not layout has run.
        /// </summary>
        private static Vector2 NoteViewSize(StickyNoteModule note) {
            var style = note.GeneratedNode.style;
            return new Vector2(style.width.value.value, style.height.value.value);
        }
    }
}
