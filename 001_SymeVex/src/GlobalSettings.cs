/*
 * Holds the global output resolution of 1920 by 1080 in a lazily created singleton component.
 */
using UnityEngine;

public class GlobalSettings : MonoBehaviour
{
    #region SINGLETON PATTERN
    private static GlobalSettings mInstance;
    private GlobalSettings() { }

    public static GlobalSettings Instance
    {
        get
        {
            // mInstance is set only by this getter; AddComponent runs Awake at once, so the sizes
            // are already set when the new instance is returned.
            if (mInstance == null)
            {
                // GameObject の生成が必要
                GameObject container = new GameObject("GlobalSettings");
                mInstance = container.AddComponent<GlobalSettings>();
            }

            return GlobalSettings.mInstance;
        }
    }
    #endregion

    [SerializeField]
    int global_x_width;

    public int Global_x_width
    {
        get
        {
            return global_x_width;
        }
        private set
        {
            global_x_width = value;
        }
    }
    [SerializeField]
    int global_y_height;

    public int Global_y_height
    {
        get
        {
            return global_y_height;
        }
        private set
        {
            global_y_height = value;
        }
    }

    public void Init()
    {
        
    }

    void Awake()
    {
        // These values replace any entered in the inspector.
        global_x_width = 1920;
        global_y_height = 1080;
    }


}
