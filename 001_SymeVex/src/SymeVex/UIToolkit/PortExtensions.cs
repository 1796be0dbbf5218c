using UnityEngine;
using UnityEngine.UIElements;
using Module = SymeVex.ModularSystemV2.Module;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// Port (UI) から Module (モデル) や Behaviour を逆引きする拡張メソッド。
    /// </summary>
    public static class PortExtensions
    {
        /// <summary>
        /// Port を含む Node の Behaviour を返す。
        /// ポートは Node の子孫 (Port.parent → ... → Node) なので上方向に辿る。
        /// </summary>
        public static NodeBehaviour GetBehaviour(this Port port)
        {
            if (port == null) return null;
            var current = port.parent;
            // The walk goes up through ancestors, because a port may sit inside nested containers
            // within its node.
            while (current != null)
            {
                if (current is Node node) return node.Behaviour;
                current = current.parent;
            }
            return null; // Node に未所属、または Node の構築途中
        }

        /// <summary>ポートが属する Node の Behaviour を Module として返す。</summary>
        public static Module GetModule(this Port port)
        {
            // A hard cast: it throws if the owning behaviour is not a Module. A port outside any
            // node still returns null.
            return (Module)port.GetBehaviour();
        }

        /// <summary>
        /// 親要素の最初の Label の text をポート名として返す。取得不能なら PortID へフォールバック。
        /// </summary>
        public static string GetPortName(this Port port)
        {
            if (port == null) return null;
            var container = port.parent;
            if (container != null)
            {
                // The first Label anywhere under the parent is used, which can be a sibling's
                // label rather than this port's.
                Label label = container.Q<Label>();
                if (label != null) return label.text;
            }
            return port.PortID ?? "Unknown";
        }
    }
}
