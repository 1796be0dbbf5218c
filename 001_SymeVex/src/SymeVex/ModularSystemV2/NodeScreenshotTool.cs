/*
 * Spawns each node listed in NodeLibrary through ModuleFactory at a fixed position, waits for it
 * to build, records its ports, saves a screenshot, then destroys it before the next one.
 * CaptureAllAsync walks every category in order, awaiting one node at a time, and collects one CSV
 * row per captured node into metadata.csv. It then calls ExportDetailedJson, which walks the same
 * categories again to write nodes.json. Both outputs name images as index_category_name.png, where
 * the index counts every library entry including presets. The JSON image paths therefore match the
 * screenshot files only while the library order is unchanged between the two passes.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cysharp.Threading.Tasks;
using SymeVex.UIToolkit;
using UnityEngine.UIElements;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// ノードライブラリ全体をスクリーンショット撮影し、メタデータを出力するツール
    ///
    /// 使い方:
    ///   1. このスクリプトをシーンの任意のGameObjectにアタッチ
    ///   2. コンテキストメニューで「全ノード撮影」をクリック（Play中のみ）
    ///   3. 出力フォルダ: Assets/Documentation/NodeScreenshots/
    /// </summary>
    public class NodeScreenshotTool : MonoBehaviour
    {
        /// <summary>
        /// Created on demand before each run, and the folder that receives every screenshot, the
        /// CSV and the JSON file.
        /// </summary>
        [SerializeField] private string outputFolder = "Assets/Documentation/NodeScreenshots";
        /// <summary>
        /// The same position is passed to ModuleFactory for every spawned node, so each screenshot
        /// shows its node at the same place.
        /// </summary>
        [SerializeField] private Vector2 spawnPosition = new Vector2(400, 300);
        /// <summary>
        /// Frames to wait after spawning before the ports are queried and the screen is captured,
        /// which gives the UI time to build the node.
        /// </summary>
        [SerializeField] private int frameWaitAfterSpawn = 10;
        
        /// <summary>
        /// Reset to 0 at the start of each full run and incremented for every entry, presets and
        /// failures included, so at the end it equals the total entry count.
        /// </summary>
        private int screenshotIndex = 0;

        [ContextMenu("全ノード撮影")]
        public void CaptureAllNodes()
        {
            // Started without awaiting, so the context menu returns at once while the capture runs
            // over later frames.
            CaptureAllAsync().Forget();
        }
        
        [ContextMenu("テスト撮影（1ノードのみ）")]
        public void TestCapture()
        {
            TestCaptureAsync().Forget();
        }
        
        private async UniTaskVoid TestCaptureAsync()
        {
            if (!Directory.Exists(outputFolder))
            {
                Directory.CreateDirectory(outputFolder);
            }

            // If there are no categories, the default pair has a null Value, which the next check
            // handles.
            var firstCategory = NodeLibrary.Categories.FirstOrDefault();
            if (firstCategory.Value == null || firstCategory.Value.Count == 0)
            {
                Debug.LogError("ノードが見つかりません");
                return;
            }

            var nodeInfo = firstCategory.Value.First();
            // Uses the label "Test" and index 0, giving 0000_Test_<name>.png, and discards the
            // returned row. A preset first entry produces no image.
            await CaptureNodeWithMetadata(nodeInfo, "Test", 0);
            Debug.Log("[Test] 完了");
        }
        
        private async UniTaskVoid CaptureAllAsync()
        {
            if (!Directory.Exists(outputFolder))
            {
                Directory.CreateDirectory(outputFolder);
            }

            var metadata = new List<string>();
            // The column order must match the row string built at the end of
            // CaptureNodeWithMetadata.
            metadata.Add("filename,category,name,id,description,input_ports,output_ports,node_type");

            var categories = NodeLibrary.Categories;
            // Presets are included in this count, so the logged total can exceed the number of
            // images.
            int totalNodes = categories.Sum(c => c.Value.Count);
            Debug.Log($"[NodeScreenshotTool] 撮影開始: {totalNodes} ノード");

            screenshotIndex = 0;

            foreach (var category in categories)
            {
                string categoryName = category.Key;

                foreach (var nodeInfo in category.Value)
                {
                    var result = await CaptureNodeWithMetadata(nodeInfo, categoryName, screenshotIndex);
                    if (result != null)
                    {
                        metadata.Add(result);
                    }

                    // Incremented even when the capture returns null, so each filename keeps its
                    // positional index and matches ExportDetailedJson's numbering.
                    screenshotIndex++;
                }
            }

            string metadataPath = Path.Combine(outputFolder, "metadata.csv");
            File.WriteAllLines(metadataPath, metadata);

            // Re-reads NodeLibrary.Categories instead of using the CSV rows.
            ExportDetailedJson();

            Debug.Log($"[NodeScreenshotTool] 完了！ {screenshotIndex} 枚撮影");
        }
        
        /// <summary>
        /// ノードを生成して撮影し、ポート情報を含むCSV行を返す
        /// </summary>
        private async UniTask<string> CaptureNodeWithMetadata(NodeInfo nodeInfo, string categoryName, int index)
        {
            NodeBehaviour behaviour = null;

            // Presets are skipped before anything is spawned, and the caller still advances the
            // index for them.
            if (nodeInfo.IsPreset) return null;

            try
            {
                // FxShader entries are built from their shader entry, and other entries are built
                // from their type. If neither applies, behaviour stays null and the node is logged
                // as a failure.
                if (nodeInfo.IsFxShader && nodeInfo.FxShaderEntry != null)
                {
                    behaviour = ModuleFactory.instance.CreateFxShaderModule(nodeInfo.FxShaderEntry, spawnPosition);
                }
                else if (nodeInfo.NodeType != null)
                {
                    behaviour = ModuleFactory.instance.CreateModule(nodeInfo.NodeType, spawnPosition);
                }

                if (behaviour == null)
                {
                    Debug.LogWarning($"[{index}] 生成失敗: {nodeInfo.Name}");
                    return null;
                }

                await UniTask.DelayFrame(frameWaitAfterSpawn);

                var node = behaviour.GeneratedNode;
                List<string> inputPorts = new List<string>();
                List<string> outputPorts = new List<string>();
                
                // ポート取得
                if (node != null)
                {
                    // Collects every Port element under the generated node. Any port whose
                    // direction is not Input is listed as an output.
                    node.Query<Port>().ForEach(port =>
                    {
                        string portName = port.PortID ?? "unnamed";
                        string typeName = port.DataType?.Name ?? "object";
                        string portInfo = $"{portName}({typeName})";
                        
                        if (port.Direction == PortDirection.Input)
                            inputPorts.Add(portInfo);
                        else
                            outputPorts.Add(portInfo);
                    });
                }
                
                string safeName = SanitizeFilename(nodeInfo.Name);
                string safeCategoryName = SanitizeFilename(categoryName);

                // D4 pads the index to four digits. For example, index 7, category "Math" and node
                // "Add" give 0007_Math_Add.png.
                string filename = $"{index:D4}_{safeCategoryName}_{safeName}.png";
                string filepath = Path.Combine(outputFolder, filename);

                // Unity writes the capture at the end of the frame, so the 200 ms delay below
                // keeps the node alive until the file is taken.
                ScreenCapture.CaptureScreenshot(filepath);
                Debug.Log($"[{index}] {nodeInfo.Name} - In:[{string.Join(",", inputPorts)}] Out:[{string.Join(",", outputPorts)}]");

                await UniTask.Delay(200);

                string description = EscapeCsv(nodeInfo.Description ?? "");
                // All ports share one CSV field, separated by semicolons. EscapeCsv quotes that
                // field only if it contains a comma, quote or newline.
                string inputPortsStr = EscapeCsv(string.Join(";", inputPorts));
                string outputPortsStr = EscapeCsv(string.Join(";", outputPorts));
                string nodeTypeStr = nodeInfo.IsFxShader ? "FxShader" : "Module";

                return $"{filename},{EscapeCsv(categoryName)},{EscapeCsv(nodeInfo.Name)},{EscapeCsv(nodeInfo.ID)},{description},{inputPortsStr},{outputPortsStr},{nodeTypeStr}";
            }
            catch (Exception e)
            {
                Debug.LogError($"[{index}] エラー ({nodeInfo.Name}): {e.Message}");
                return null;
            }
            finally
            {
                // Runs after both success and exceptions. The two-frame wait lets the destroy take
                // effect before the next node is spawned at the same position.
                if (behaviour != null)
                {
                    DestroyNode(behaviour);
                    await UniTask.DelayFrame(2);
                }
            }
        }
        
        /// <summary>
        /// 詳細JSONを出力
        /// 画像パスとノード情報（Name、Description）を
        /// セットで管理できる
        /// </summary>
        private void ExportDetailedJson()
        {
            var entries = new List<string>();
            int nodeIndex = 0;

            foreach (var category in NodeLibrary.Categories)
            {
                foreach (var node in category.Value)
                {
                    // The index is taken before the preset check, so it advances exactly as
                    // screenshotIndex does in CaptureAllAsync.
                    int index = nodeIndex++;
                    if (node.IsPreset) continue;
                    
                    string safeName = SanitizeFilename(node.Name);
                    string safeCategoryName = SanitizeFilename(category.Key);

                    // Built by hand, with string values passed through EscapeJson. imagePath
                    // repeats the capture filename pattern, and an entry is written for every
                    // non-preset node whether or not its screenshot succeeded.
                    string entry = "  {\r\n" +
                        $"    \"name\": \"{EscapeJson(node.Name)}\",\r\n" +
                        $"    \"id\": \"{EscapeJson(node.ID ?? "")}\",\r\n" +
                        $"    \"category\": \"{EscapeJson(category.Key)}\",\r\n" +
                        $"    \"description\": \"{EscapeJson(node.Description ?? "")}\",\r\n" +
                        $"    \"isFxShader\": {(node.IsFxShader ? "true" : "false")},\r\n" +
                        $"    \"className\": \"{node.NodeType?.Name}\",\r\n" +
                        $"    \"imagePath\": \"{index:D4}_{safeCategoryName}_{safeName}.png\"\r\n" +
                        "  }";
                    entries.Add(entry);
                }
            }

            // The doubled braces produce literal braces, wrapping the comma-joined entries as
            // {"nodes": [...]}.
            string json = $"{{\n  \"nodes\": [\n{string.Join(",\n", entries)}\n  ]\n}}";
            string jsonPath = Path.Combine(outputFolder, "nodes.json");
            File.WriteAllText(jsonPath, json);
            Debug.Log($"JSON出力: {jsonPath}");
        }
        
        private void DestroyNode(NodeBehaviour behaviour)
        {
            if (behaviour == null) return;

            // Removes the node from the registry and from the active project's module list before
            // destroying it, so neither keeps a reference to a destroyed node.
            NodeRegistry.instance?.Unregister(behaviour);

            var project = EdgeManager.instance?.GetActiveProject();
            if (project != null)
            {
                var module = behaviour as Module;
                if (module != null)
                {
                    project.modules.Remove(module);
                }
            }

            UnityEngine.Object.Destroy(behaviour);
        }
        
        private string SanitizeFilename(string name)
        {
            // A null or empty name becomes "unnamed". For example, an unnamed node at index 3 in
            // category "Cat" gives 0003_Cat_unnamed.png.
            if (string.IsNullOrEmpty(name)) return "unnamed";

            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }

            // Spaces are also replaced, so "Color Mix" becomes "Color_Mix".
            name = name.Replace(' ', '_');  
            name = name.Replace('/', '_');  

            return name;
        }

        private string EscapeCsv(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";

            // Standard CSV quoting wraps the value in quotes and doubles the inner quotes. For
            // example, a"b,c becomes "a""b,c".
            if (value.Contains(",") || value.Contains("\"") || value.Contains("\n"))
            {
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            }

            return value;
        }
        
        private string EscapeJson(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            // Backslashes are replaced first so the ones added for quotes and control characters
            // are not doubled again. For example, a"b becomes a\"b.
            return value.Replace("\\", "\\\\")
                        .Replace("\"", "\\\"")
                        .Replace("\n", "\\n")
                        .Replace("\r", "\\r")
                        .Replace("\t", "\\t");
        }
    }
}
