/*
 * Holds an inspector-assigned Transform and exposes it read-only as ContentTrans.
 */
using UnityEngine;

namespace SymeVex.Content
{
    public class ThumButtonParent : MonoBehaviour
    {
        [SerializeField] private Transform contentTrans;
        
        public Transform ContentTrans => contentTrans;
    }
}
