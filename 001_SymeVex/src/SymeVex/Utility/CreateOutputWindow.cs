/*
 * Builds the path to Output.exe in an OutputEXE folder beside the application's data folder, logs
 * an error if the file is missing, and otherwise opens it as a file URL.
 */
using UnityEngine;

namespace SymeVex.Utility
{
    public class CreateOutputWindow : MonoBehaviour
    {
        public void Create()
        {
            var outputPath = System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(Application.dataPath),
                "OutputEXE", "Output.exe");

            Debug.Log("Attempting to launch exe at path: " + outputPath);

            if (!System.IO.File.Exists(outputPath))
            {
                Debug.LogError("Output.exeが見つかりません: " + outputPath);
                return;
            }
            
            Application.OpenURL("file:///" + outputPath);
        }
    }
}
