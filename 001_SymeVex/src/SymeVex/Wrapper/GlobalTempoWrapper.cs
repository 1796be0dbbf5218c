/*
 * Lazy singleton: the first Instance access with no stored instance creates a GameObject and adds
 * this component. Unity runs Awake during AddComponent, so globalTempo is looked up from the scene
 * at that moment.
 */
using UnityEngine;

namespace SymeVex.Wrapper
{
    public class GlobalTempoWrapper : MonoBehaviour
    {
        private static GlobalTempoWrapper mInstance;

        public static GlobalTempoWrapper Instance
        {
            get
            {
                if (mInstance == null)
                {
                    GameObject go = new GameObject("GlobalTempoWrapper");  // GameObjectのインスタンスを作る
                    mInstance = go.AddComponent<GlobalTempoWrapper>(); // GameObjectにコンポーネントをアタッチ
                }
                return mInstance;
            }
        }

        public GlobalTempo globalTempo;

        private void Awake()
        {
            globalTempo = FindObjectOfType<GlobalTempo>();
        }
    }
}
