using Cysharp.Threading.Tasks;

namespace SymeVex.SynapseApps
{
    /// <summary>Kinds of app-owned resources, in the order <see cref="AppResourceRegistry"/> disposes them.</summary>
    public enum AppResourceKind
    {
        Surface,
        Control,
        Binding,
        Storage,
        Output,
        Module,
        TextureSource,
        Window
    }

    /// <summary>A resource a running app created, tracked by (Kind, Key) and torn down with the app.</summary>
    public interface IAppResource
    {
        AppResourceKind Kind { get; }
        string Key { get; }
        UniTask DisposeAsync();
    }
}
