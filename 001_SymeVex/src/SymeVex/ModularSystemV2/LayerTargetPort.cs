using System;
using System.Collections.Generic;
using UniRx;
using UnityEngine.UIElements;
using SymeVex.Layer;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystemV2
{
    // Shared binding for a module with a single LayerInput: the connected layer drives the
    // dropdown selection.
    internal static class LayerTargetPort
    {
        // Port wins over the stored dropdown selection while connected; reverts on disconnect.
        // Applies only when the ref resolves to a known layer; an unresolved ref stays pending
        // and is retried, and never overwrites the stored selection.
        public static IDisposable Bind(this LayerInput input, Func<List<ILayerAPI>> refreshAndGetApis, Action<string> selectByGuid, Func<VisualElement> dropdown = null)
        {
            // Disposing the returned composite ends the port subscription, the per-frame retry and
            // the dropdown-state subscription together.
            var composite = new CompositeDisposable();
            // Holds at most one unresolved ref; a newer port value replaces it, and None means
            // there is nothing to retry.
            LayerRef pending = LayerRef.None;

            Action<LayerRef> onLayerChanged = layerRef =>
            {
                // A disconnected or cleared port selects the empty GUID, which maps to index -1,
                // the module's "no layer" state.
                if (layerRef.IsNone)
                {
                    pending = LayerRef.None;
                    selectByGuid("");
                    refreshAndGetApis();
                    return;
                }
                var guid = Resolve(layerRef, refreshAndGetApis);
                // The GUID must also exist in the freshly refreshed list; a GUID for a removed
                // layer is kept pending rather than clearing the selection.
                if (string.IsNullOrEmpty(guid) || IndexOf(refreshAndGetApis(), guid) < 0)
                {
                    pending = layerRef;
                    return;
                }
                pending = LayerRef.None;
                selectByGuid(guid);
                refreshAndGetApis();
            };

            // The initial value is skipped so it does not overwrite the user's choice.
            input.OnLayerChanged.Skip(1).Subscribe(onLayerChanged).AddTo(composite);

            // A layer can become resolvable after the port last changed: retry every frame
            // while a ref stays unresolved and the port is still connected.
            Observable.EveryUpdate().Subscribe(_ =>
            {
                if (pending.IsNone) return;
                // Dropping the pending ref on disconnect stops a late resolution from overriding a
                // manual choice made afterwards.
                if (!input.Connected.Value) { pending = LayerRef.None; return; }
                onLayerChanged(pending);
            }).AddTo(composite);

            input.Connected.Subscribe(connected =>
            {
                var dd = dropdown?.Invoke();
                if (dd == null) return;
                // Runs once at subscribe time with the current state, so a module loaded while
                // connected starts with the dropdown disabled.
                dd.SetEnabled(!connected); // connection wins over the manual dropdown
                dd.tooltip = connected ? "Layer port connected" : null;
            }).AddTo(composite);
            return composite;
        }

        /// <summary>
        /// Convenience overload for modules that store the selection as an index into the API list.
        /// </summary>
        public static IDisposable Bind(LayerInput input, Func<List<ILayerAPI>> refreshAndGetApis, ReactiveProperty<int> selectedLayerIndex, Func<VisualElement> dropdown)
            => Bind(input, refreshAndGetApis, SelectByGuid(selectedLayerIndex, refreshAndGetApis), dropdown);

        public static Action<string> SelectByGuid(ReactiveProperty<int> selectedLayerIndex, Func<List<ILayerAPI>> refreshAndGetApis)
            => guid =>
            {
                // An unknown or empty GUID gives -1 rather than leaving the previous index in
                // place.
                var idx = IndexOf(refreshAndGetApis(), guid);
                // Index -1 is the module's "no layer" state.
                selectedLayerIndex.SetValueAndForceNotify(idx >= 0 ? idx : -1);
                refreshAndGetApis();
            };

        // Dropdown label per API; duplicate names get a numeric suffix.
        public static List<string> UniqueLayerNames(List<ILayerAPI> apis)
        {
            var names = new List<string>();
            if (apis == null) return names;
            foreach (var api in apis)
            {
                var name = api.GetLayerName().Value;
                var label = name;
                var suffix = 2;
                while (names.Contains(label)) label = $"{name} ({suffix++})";
                names.Add(label);
            }
            return names;
        }

        public static int IndexOf(List<ILayerAPI> apis, string guid)
        {
            if (apis == null || string.IsNullOrEmpty(guid)) return -1;
            for (int i = 0; i < apis.Count; i++)
                if (apis[i].GetGUID() == guid) return i;
            return -1;
        }

        public static string Resolve(LayerRef layerRef, Func<List<ILayerAPI>> refreshAndGetApis)
        {
            // A GUID ref is returned unchecked; callers test it with IndexOf against the current
            // list.
            if (layerRef.HasGuid) return layerRef.Guid;
            if (!layerRef.HasIndex) return "";
            var apis = refreshAndGetApis();
            // Negative indices are not rejected here, only indices at or past the list end.
            return apis != null && layerRef.Index < apis.Count ? apis[layerRef.Index].GetGUID() : "";
        }
    }
}
