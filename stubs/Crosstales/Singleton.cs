// Stand-in for Crosstales Common (Crosstales.Common.Util.Singleton<T>): one component instance per type, created on
// a persistent GameObject the first time Instance is read.
using UnityEngine;

namespace Crosstales.Common.Util
{
    public abstract partial class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        static T _instance;

        public static T Instance
        {
            get
            {
                if (_instance == null)
                {
                    var go = new GameObject(typeof(T).Name);
                    DontDestroyOnLoad(go);
                    _instance = go.AddComponent<T>();
                }
                return _instance;
            }
        }

        protected virtual void Awake()
        {
            if (_instance == null) _instance = (T)this;
        }
    }
}
