using System;
using Newtonsoft.Json.Linq;

namespace SymeVex.SynapseApps
{
    /// <summary>An app binding (midi / lfo / follow) that drives a control or a module member.</summary>
    public interface IAppBinding : IDisposable
    {
        string Id { get; }
        string Kind { get; }
        /// <summary>Continuous bindings are evaluated every frame by <see cref="AppBindingEngine"/>.</summary>
        bool IsContinuous { get; }
        void Apply(JObject parameters);
        void Evaluate(double beatsElapsed, float deltaTime);
        JObject Describe();
    }
}
