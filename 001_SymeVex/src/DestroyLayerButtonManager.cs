/*
 * Finds the first child of the content object whose Toggle is on and asks LayerDestroyer to
 * destroy the layer at that child's position; with none on, nothing happens.
 */
using UnityEngine;
using UnityEngine.UI;

public class DestroyLayerButtonManager : MonoBehaviour
{
    [SerializeField] private GameObject contet;
    [SerializeField] private LayerDestroyer layerDestroyer;

    public void DestroyLayerFromButton()
    {
        int i = 0;
        foreach(Transform childTrans in contet.gameObject.transform)
        {
            if(childTrans.gameObject.GetComponent<Toggle>().isOn)
            {
                Debug.Log("Upだよ");
                layerDestroyer.DestroyLayer(i);

                return;
            }

            i++;
        }
    }
}
