/*
 * Asks the user with a yes/no dialog and, on yes, resets the current project through LoadProject
 * while layer history recording is suppressed, then takes a new undo baseline.
 */
using UnityEngine;
using Cysharp.Threading.Tasks;
using SymeVex.UIToolkit;
using SymeVex.Serialize;
using SymeVex.Layer;

namespace SymeVex.Utility
{
    public class CreateNewProject : MonoBehaviour
    {
        [SerializeField] private LoadProject loadProject;
        public async void CreateNewProjectFromButton()
        {
            var yn = await DialogManager.Instance.ShowYesNoAsync("Delete Current Project.", new Vector2(300, 300));;
            
            if(yn) Create();
        }

        private void Create()
        {
            // リセット中は履歴の記録を抑制し、終了後に UNDO の基準点を取り直す。
            LayerHistory.instance?.BeginSuppress();
            // The finally ends suppression and resets the baseline even if ResetCurrentProject
            // throws, so history recording is not left switched off.
            try
            {
                loadProject.ResetCurrentProject();
            }
            finally
            {
                LayerHistory.instance?.EndSuppress();
                LayerHistory.instance?.ResetBaseline();
            }
        }
    }
}
