/*
 * Ties bindings into the app resource lifecycle and resolves where a binding writes its values.
 * Creating a BindingResource registers its binding with the engine, and disposing it unregisters
 * the binding and then disposes it. BindingTarget is resolved once from JSON parameters and
 * prefers a control id over a module member. Writes then go either through the context's control
 * path or through a cached float setter.
 */
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SymeVex.ModularSystemV2;

namespace SymeVex.SynapseApps
{
    public sealed class BindingResource : IAppResource
    {
        private readonly AppBindingEngine engine;
        /// <summary>
        /// With a null engine, the binding is only held here and is never evaluated each frame.
        /// </summary>
        public BindingResource(string key, IAppBinding binding, AppBindingEngine engine) { Key = key; Binding = binding; this.engine = engine; engine?.Add(binding); }
        public string Key { get; }
        public AppResourceKind Kind => AppResourceKind.Binding;
        public IAppBinding Binding { get; }
        /// <summary>
        /// The binding is removed from the engine before it is disposed, so the per-frame loop no
        /// longer reaches it.
        /// </summary>
        public UniTask DisposeAsync() { engine?.Remove(Binding); Binding?.Dispose(); return UniTask.CompletedTask; }
    }

    // A resolved binding target: either a control id (written through the app context's control path) or a
    // float-writable module member setter. Resolved once at register time from `{controlId}` or
    // `{moduleId, path|property|name}`.
    public sealed class BindingTarget
    {
        private readonly Module module;                          // null for control-id targets
        private readonly ModuleSetterCache.CachedSetter setter;  // null for control-id targets
        private readonly AppApiContext controlContext;           // non-null for control-id targets
        private readonly string controlId;                       // non-null for control-id targets

        private BindingTarget(Module module, ModuleSetterCache.CachedSetter setter)
        {
            this.module = module;
            this.setter = setter;
        }

        private BindingTarget(AppApiContext controlContext, string controlId)
        {
            this.controlContext = controlContext;
            this.controlId = controlId;
        }

        public bool IsControl => controlId != null;

        /// <summary>
        /// A control target "fader1" gives "control:fader1". A module target gives the module's
        /// guid string, a dot and the setter path.
        /// </summary>
        public string DescriptorKey => IsControl ? "control:" + controlId : module.moduleData?.guidStr + "." + setter.Path;

        public static BindingTarget Resolve(AppApiContext context, JObject parameters)
        {
            // Target fields may sit in a nested "target" object or directly in the parameters.
            var target = parameters["target"] as JObject ?? parameters;
            var controlId = target.Value<string>("controlId") ?? target.Value<string>("control");
            if (!string.IsNullOrEmpty(controlId))
            {
                // The control must already be registered in the context, otherwise resolution
                // fails with NotFound.
                if (!context.Controls.ContainsKey(controlId)) throw SynapseAppApiException.NotFound($"Control not found: {controlId}");
                return new BindingTarget(context, controlId);
            }

            var moduleId = target.Value<string>("moduleId") ?? target.Value<string>("module");
            var path = target.Value<string>("path") ?? target.Value<string>("property") ?? target.Value<string>("name");
            if (string.IsNullOrEmpty(moduleId) || string.IsNullOrEmpty(path))
                throw SynapseAppApiException.InvalidParams("binding target requires either {controlId} or {moduleId, path}");
            var module = context.FindModuleHandle(moduleId);
            var setter = ModuleSetterCache.Resolve(module, path);
            // Members that cannot take a float are rejected here, so Write can call SetFloat
            // without checking again.
            if (!setter.IsFloatWritable) throw SynapseAppApiException.InvalidParams($"binding target {module.GetType().Name}.{path} is not a float-writable member");
            return new BindingTarget(module, setter);
        }

        public void Write(float value)
        {
            if (IsControl)
            {
                // Control writes are tagged with origin "binding", which sets them apart from
                // other writers.
                controlContext.SetControlValue(controlId, new JValue(value), origin: "binding");
                return;
            }
            setter.SetFloat(module, value);
        }
    }
}
