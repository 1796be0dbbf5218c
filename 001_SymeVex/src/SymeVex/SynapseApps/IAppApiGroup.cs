namespace SymeVex.SynapseApps
{
    /// <summary>A group of host-API methods (layers.*, modules.*, ...) registered into a host's registry.</summary>
    public interface IAppApiGroup
    {
        void Register(AppApiRegistry registry);
    }
}
