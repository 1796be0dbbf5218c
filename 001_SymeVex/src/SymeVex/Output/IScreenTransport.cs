/*
 * Defines an output route that opens on a ScreenDestination, can move to another one, presents a
 * RenderTexture on each call and is disposable so it can be released.
 */
using System;
using UnityEngine;

namespace SymeVex.Output
{
    /// <summary>
    /// スクリーンの映像を外部へ送る経路（ディスプレイのウィンドウ / DeckLink）。
    /// </summary>
    public interface IScreenTransport : IDisposable
    {
        ScreenDestination Destination { get; }
        bool IsOpen { get; }
        bool Open(ScreenDestination destination);
        bool Move(ScreenDestination destination);
        void Close();
        void Present(RenderTexture source);
        void Reapply();
        bool ConsumeExitShortcut();
    }
}
