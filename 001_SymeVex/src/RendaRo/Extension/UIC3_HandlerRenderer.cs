using RendaRo.LineRenderer;
using UnityEngine;

namespace RendaRo.Extension
{
    public class UIC3_HandlerRenderer : UIC3_LineRenderer
    {
        private void Awake()
        {
            // base.Awake must still run because this Awake hides the base one.
            base.Awake();
        }

        // Start is called before the first frame update
        void Start()
        {
            // The handler starts with no lines drawn.
            ClearLines();
        }
    }
}
