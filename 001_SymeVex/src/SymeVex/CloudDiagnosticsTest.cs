using UnityEngine;

namespace SymeVex
{
    public class CloudDiagnosticsTest : MonoBehaviour
    {
        // Start is called before the first frame update
        void Start()
        {
            
        }

        // Update is called once per frame
        void Update()
        {
            if (Input.GetKeyDown(KeyCode.E))
            {
                // Each press of E throws from Update. Unity logs the exception and keeps calling
                // Update, so every press raises another error.
                throw new System.Exception("わざとエラーしちゃうよ～4");
            }
        }
    }
}
