using UnityEngine;

namespace SymeVex.UIToolkit
{
    /// <summary>One stage of an effect chain: renders source into destination.</summary>
    public interface IFxChainStep
    {
        void Blit(RenderTexture source, RenderTexture destination);
    }

    /// <summary>An effect node that offers its stage to a chain; ChainStep is null while the effect is off.</summary>
    public interface IFxChainStepProvider
    {
        IFxChainStep ChainStep { get; }
    }

    /// <summary>What an FxChainChangedData reports; the output always sends its whole state.</summary>
    public enum FxChainChangeType
    {
        State
    }
}
