/*
 * Polls each frame for left Control held while D is pressed, then runs the copy step followed by
 * the paste step.
 */
using UnityEngine;
namespace SymeVex.ModularSystem
{
    public class DuplicateModules : MonoBehaviour
    {
        void Start()
        {

        }
        void Update()
        {
            if (Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.D))
            {
                CopyModules();
                PasteModules();
            }
        }
        private void CopyModules()
        {

        }
        private void PasteModules()
        {

        }
    }
}
