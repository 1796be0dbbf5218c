/*
 * In Awake, initializes the MidiInputManager and KeybordInputManager singletons, in that order.
 */
using UnityEngine;

namespace SymeVex.Utility{
    public class SingletonClassFactory : MonoBehaviour{
        void Awake(){
            Init();
        }

        void Init(){
            MidiInputManager.Instance.Init();
            KeybordInputManager.Instance.Init();
        }
    }
}
