/*
 * Destroys the GameObject this component is on when DestroyExplorerUI is called.
 */
using UnityEngine;

public class ExplorerUIDestroyer : MonoBehaviour
{
    public void DestroyExplorerUI()
    {
        Destroy(this.gameObject);
    }

}
