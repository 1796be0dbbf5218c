/*
 * Reports through NeedsBackBuffer that no back buffer is required, and leaves its base class's
 * CustomInit and CustomUpdate hooks empty.
 */
using SymeVex.Command;
using TMPro;
using UniRx;
using UnityEngine;

namespace SymeVex.ModularSystem
{
    public class FxShaderModuleManager : FxShaderModuleManagerAbstract
    {
        #region Method

        #region Public Method

        public override bool NeedsBackBuffer => false;

        public override void CustomInit()
        {
        }

        public override void CustomUpdate()
        {
        }

        #endregion

        #endregion

    }
}
