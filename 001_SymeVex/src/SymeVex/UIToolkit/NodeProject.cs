/*
 * Defines the serializable records that make up a saved node project: window placement and state,
 * module settings as JSON strings, edges between modules, control panels and widget panels.
 * NodeProjectInformation holds lists of the other records and of itself through nestedProjects, so
 * a project and its nested projects save as one tree. The classes hold data only, and field
 * initializers give the values a new instance starts with.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using SymeVex.Content;

namespace SymeVex.UIToolkit {

    [System.Serializable]
    public class NodeProjectInformation {
        /// <summary>
        /// A new instance starts at version 2, the same default as GraphSaveData.
        /// </summary>
        public int version = 2;

        public NodeProjectVersion NodeProjectVersion = NodeProjectVersion.n_b0_1_0;

        //ウインドウ関連
        public Vector3 windowPosition;
        public Vector3 windowSize;
        public bool detached = false;
        //NodeProject虫食い対応
        public Vector3 nativePos;
        public Vector3 nativeSize;
        //常に最前面に表示する
        public bool alwaysOnTop = false;
        // 位置固定 (自動ドラッグOFF)
        public bool isPositionLocked = false;

        public string ProjectName;
        public Vector3 ProjectPos;
        public Vector3 ProjectScale;

        // このプロジェクトを子に持つグループのguid
        public string parentGroupGuid;

        // この NodeProject が Tree 保存対象だったか (= Group 内)
        public bool savedAsTree = false;

        // 現在編集中の設定（JSON保存対象）
        [PackagePolymorphicJson]
        public List<string> ModuleDataJsonList = new List<string>();

        // このプロジェクト内のモジュール同士を繋ぐ線のリスト
        public List<EdgeSaveData> edges = new List<EdgeSaveData>(); 

        // Control Panel 構成
        public List<ControlPanelData> controlPanels = new List<ControlPanelData>();

        // Widget Panel 構成
        public List<WidgetPanelData> widgetPanels = new List<WidgetPanelData>();

        // このSymeVex の中でネストされているプロジェクト群
        public List<NodeProjectInformation> nestedProjects = new List<NodeProjectInformation>();
    }
    
    [System.Serializable]
    public class EdgeSaveData
    {
        public string fromNodeGUID;
        public string fromPortID;
        /// <summary>
        /// Defaults to -1, a value no list index can have, until an index is set.
        /// </summary>
        public int fromPortIndex = -1;    // ← ポート整理後の移行用インデックス

        public string toNodeGUID;
        public string toPortID;
        public int toPortIndex = -1;      // ← ポート整理後の移行用インデックス

        public bool muted;                // ← パッチミュート状態
        /// <summary>
        /// Unlike the list fields elsewhere in these classes, this one has no initializer and is
        /// null on a newly constructed instance, so code reading it must allow for null.
        /// </summary>
        public List<MidiMapping> muteMidiMappings; // ← ミュート状態のMIDI割り当て
    }

    [System.Serializable]
    public class GraphSaveData
    {
        /// <summary>
        /// Holds only edges, with its own version number, separate from the edges list inside
        /// NodeProjectInformation.
        /// </summary>
        public int version = 2;
        public List<EdgeSaveData> edges = new List<EdgeSaveData>();
    }

    // Group ノードに対する接続情報。
    //
    // Wire format 例:
    //   [{"OutNum":1,"TargetGuid":"aaa-bbb","TargetInNum":2}]
    //
    [Serializable]
    public class ConnectInfo
    {
        public int OutNum = 0;
        /// <summary>
        /// TargetGuid is null and both numbers are 0 until they are set.
        /// </summary>
        public string TargetGuid;
        public int TargetInNum = 0;
    }

    [System.Serializable]
    public class ControlPanelData
    {
        public string panelID;
        public Window.WindowData windowData;
        public bool isLocked = false;
        /// <summary>
        /// Each item names its module by both ID and GUID and stores its position in the panel.
        /// </summary>
        public List<ControlItemData> controls = new List<ControlItemData>();
    }

    [System.Serializable]
    public class ControlItemData
    {
        public string moduleID;
        public string moduleGUID;
        public float positionX;
        public float positionY;
    }

    /// <summary>
    /// Widget Panel 保存データ。各 Panel の中に widgets で複数の control + binding が入る。
    /// </summary>
    [System.Serializable]
    public class WidgetPanelData
    {
        public string panelID;
        public Window.WindowData windowData;
        public bool isLocked = false;
        public float designWidth;
        public float designHeight;
        /// <summary>
        /// Each widget carries its own binding, layout, colors and MIDI mappings.
        /// </summary>
        public List<PanelWidgetData> widgets = new List<PanelWidgetData>();
    }

    [System.Serializable]
    public class WidgetBindingSlot
    {
        public string slotID;
        public string moduleGUID;
        public string endpointID;
    }

    /// <summary>
    /// widget 用の追加 MIDI 割り当て slot。
    /// </summary>
    [System.Serializable]
    public class WidgetSubMidiMappings
    {
        public string subID;
        public List<MidiMapping> mappings = new List<MidiMapping>();
    }

    [System.Serializable]
    public class PanelWidgetData
    {
        // ウィジェットの識別子
        public string widgetID;

        // ウィジェットの種類
        public string widgetType;

        // バインド
        public string moduleGUID; // 対象モジュールの GUID
        public string endpointID; // 対象エンドポイントID

        // 配置
        public float x = 0f;
        public float y = 0f;
        public float width = 0f;
        public float height = 0f;
        public float fontSize = 0f;

        // Button 専用: 押下中だけ ON
        public bool momentary = false;
        /// <summary>
        /// Extra module and endpoint pairs, each under its own slotID, alongside the main
        /// moduleGUID and endpointID binding.
        /// </summary>
        public List<WidgetBindingSlot> extraBindings = new List<WidgetBindingSlot>();

        // 表示
        public string label = "";
        public Color onColor = Color.white;
        /// <summary>
        /// Defaults are white for on and gray for off.
        /// </summary>
        public Color offColor = Color.gray;

        // システムMIDI CC からの操作マッピング（Control Mode の MidiMappings と同じ構造）
        public List<MidiMapping> midiMappings = new List<MidiMapping>();
        /// <summary>
        /// Further mapping lists, each grouped under a subID, alongside the main midiMappings list.
        /// </summary>
        public List<WidgetSubMidiMappings> subMidiMappings = new List<WidgetSubMidiMappings>();

        public bool interactive = true;
        public bool showHint = true;

        // Toggle/Button の ON/OFF 時に送信する値（空なら widget のデフォルト値を使用）
        public string onValue = "";
        /// <summary>
        /// Defaults to the empty string, in which case the widget's own default value is sent.
        /// </summary>
        public string offValue = "";

        // Slider/Dial の 0-1 正規化値 0/1 に対応する送信値（空なら 0/1 を文字列化して送信）
        public string minValue = "";
        public string maxValue = "";

        // Option: 選択肢の文字列リスト
        public List<string> optionValues = new List<string>();
    }
}
