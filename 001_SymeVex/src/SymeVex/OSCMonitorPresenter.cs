/*
 * Rebuilds the monitor text from each list that OSCMonitor publishes.
 */
using UnityEngine;
using UniRx;
using SymeVex.UIToolkit;

namespace SymeVex
{
    public class OSCMonitorPresenter : MonoBehaviour
    {
        [SerializeField] private OSCMonitor oscMonitor;
        [SerializeField] private OSCMonitorViewManager oscMonitorView;

        private void Start()
        {
            oscMonitor.OnDataReceived.Subscribe(value =>
            {
                oscMonitorView.oscText.text = "";
                // Walks the list backwards so the newest line is at the top; newlines go between
                // lines, with none after the last one, and an empty list leaves the text empty.
                for (int i = value.Count - 1; i >= 0; i--)
                {
                    oscMonitorView.oscText.text += value[i];
                    if (i != 0)
                    {
                        oscMonitorView.oscText.text += "\n";
                    }
                }
            }).AddTo(this);
        }
    }
}
