using System.Collections.Generic;
using SymeVex.Content;
using UniRx;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// A media-browser folder filled from live sources (Spout/Syphon, NDI, node graphs, suggestions)
    /// instead of the library.
    /// </summary>
    public interface IExternalSourceProvider
    {
        string FolderName { get; }
        Subject<Unit> OnSourcesChanged { get; }
        List<string> GetSourceNames();
        List<PolymorphicContentData> GetContents();
    }
}
