/*
 * Holds the latest copy as plain records: one per copied node, with its type, position, module
 * data and JSON snapshot, and one per connection. Connection records refer to node records by
 * matching guid strings against originalGuid. A single instance survives scene loads, and any
 * later instance destroys its own GameObject in Awake.
 */
using UnityEngine;
using System.Collections.Generic;
using SymeVex.ModularSystemV2;

namespace SymeVex.UIToolkit
{
    public class Clipboard : MonoBehaviour
    {
        public static Clipboard instance;
        
        private void Awake()
        {
            if (instance == null)
            {
                instance = this;
                DontDestroyOnLoad(gameObject);
            }
            else
            {
                Destroy(gameObject);
            }
        }

        // コピーされたノードのリスト
        public List<NodeData> CopiedNodes { get; private set; } = new List<NodeData>();
        // コピーされた接続のリスト
        public List<ConnectionData> CopiedConnections { get; private set; } = new List<ConnectionData>();

        public class NodeData
        {
            public System.Type nodeType;
            public Vector2 position;
            public PolymorphicModuleData moduleData;
            
            // 生成時に参照できるよう、データのJSONを保持しておく
            public string moduleJson;
            public string moduleID;
            
            // 接続情報の復元用（元のノードを特定するためのID）
            public string originalGuid;
            
            // FxShader用の特別なデータ（必要であれば拡張可能ですが、moduleDataにshaderNameが含まれているため、そのままでも可）
            public bool isFxShader;
            public string shaderName;

            /// <summary>
            /// Serialized child tree for group nodes; null for all other nodes.
            /// </summary>
            public NodeProjectInformation childTree = null;
        }

        public class ConnectionData
        {
            public string fromNodeGuid;
            public string toNodeGuid;
            public string fromPortName;
            public string toPortName;
            
            // ミュート状態
            public bool muted; 
        }
    }
}
