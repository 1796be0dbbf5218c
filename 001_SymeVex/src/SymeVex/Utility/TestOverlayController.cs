/*
 * Each call to Switch flips the enabled state of a TestOverlay component.
 */
using TestCards;
using UnityEngine;


namespace SymeVex.Utility{
    public class TestOverlayController : MonoBehaviour{
        [SerializeField] TestOverlay testOverlay;
        public void Switch(){
            if(testOverlay.enabled){
                testOverlay.enabled=false;
            }else{
                testOverlay.enabled=true;
            }
        }
    }
}
