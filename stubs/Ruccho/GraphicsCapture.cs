// Stand-in for Ruccho's GraphicsCapture (Ruccho.GraphicsCapture): Windows.Graphics.Capture of windows and monitors.
// Nothing can be captured on this machine: there are no targets and a capture cannot be created.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Ruccho.GraphicsCapture
{
    public partial interface ICaptureTarget
    {
        string Description { get; }
    }

    public partial class CreateCaptureException : Exception
    {
        public CreateCaptureException(string message) : base(message) { }
    }

    public static partial class Utils
    {
        public static IEnumerable<ICaptureTarget> GetTargets(bool windows = true, bool monitors = true) => Array.Empty<ICaptureTarget>();
    }

    public partial class CaptureClient : IDisposable
    {
        public ICaptureTarget CurrentTarget { get; private set; }

        public void SetTarget(ICaptureTarget target) =>
            throw new CreateCaptureException($"Cannot capture '{target?.Description}': no graphics capture on this machine");

        public Texture2D GetTexture() => null;

        public void Dispose() { }
    }
}
