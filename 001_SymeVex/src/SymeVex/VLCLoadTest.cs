/*
 * Instantiates count copies of vlcPrefab under this transform in a grid centred on it, each scaled
 * to size.
 */
using UnityEngine;

namespace SymeVex
{
    public class VLCLoadTest : MonoBehaviour
    {
        [SerializeField] private GameObject vlcPrefab;

        [SerializeField] private int count = 9;

        [SerializeField] private Vector2 size = new Vector2(1.6f, 0.9f); // 各インスタンスのサイズ

        [SerializeField] private float gap = 0.1f; // インスタンス間の隙間

        private void Start()
        {
            // This gives a nearly square grid: count 9 yields 3 columns and 3 rows, and count 5
            // yields 3 columns and 2 rows, with the last row holding two.
            int columns = Mathf.CeilToInt(Mathf.Sqrt(count));
            int rows = Mathf.CeilToInt((float)count / columns);

            float stepX = size.x + gap;
            float stepY = size.y + gap;

            for (int i = 0; i < count; i++)
            {
                int col = i % columns;
                int row = i / columns;

                // The offsets centre the grid: with count 9 and the defaults, stepX is 1.7 and
                // stepY is 1.0, so the first instance sits at (-1.7, 1.0).
                Vector3 position = new Vector3(
                    (col - (columns - 1) * 0.5f) * stepX,
                    ((rows - 1) * 0.5f - row) * stepY,
                    0f
                );

                GameObject instance = GameObject.Instantiate(
                    vlcPrefab,
                    position,
                    Quaternion.identity,
                    transform
                );

                instance.transform.localScale = new Vector3(size.x, size.y, 1f);
            }
        }
    }
}
