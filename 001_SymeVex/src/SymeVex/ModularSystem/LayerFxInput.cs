/*
 * Links material-list outputs to LayerEffectsManager components. A new connection whose source
 * point exposes IOutputMaterialListChanged is announced through OnNodeConnectObservable.
 * SetLayerEffectManager then binds a manager to that output, building its effect steps from the
 * output's materials and rebuilding them on each add or remove event. The managers sit in a
 * reactive collection that shares a force-disable flag and is indexed in step with connectionList,
 * so disconnecting a connection destroys the manager at the same position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UniRx;
using RendaRo;
using TMPro;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystem
{
    public class LayerFxInput : InputModuleAbstract
    {
        Subject<IOutputMaterialListChanged> onNodeConnectSubject = new Subject<IOutputMaterialListChanged>();
        public IObservable<IOutputMaterialListChanged> OnNodeConnectObservable => onNodeConnectSubject;
        
        Subject<Unit> onNodeDisconnectSubject = new Subject<Unit>();

        Subject<bool> boolSubject = new Subject<bool>();

        [SerializeField] ReactiveCollection<LayerEffectsManager> layerEffectsManagers = new ReactiveCollection<LayerEffectsManager>();
        /// <summary>
        /// Shared force-disable flag. Changes to it, and every add to or remove from the
        /// collection, push the current value onto every manager.
        /// </summary>
        ReactiveProperty<bool> isForceDisableFx = new ReactiveProperty<bool>(false);

        public override bool IsEnableCast(object obj)
        {
            if (obj is List<Material>) return true;
            return false;
        }

        protected override void Start()
        {
            base.Start();

            isForceDisableFx.Subscribe(value =>
            {
                foreach (var t in layerEffectsManagers)
                {
                    t.forceDisable = value;
                }
            }).AddTo(this);

            // A newly added manager would otherwise keep its own forceDisable, so the loop
            // rewrites the flag on all of them.
            layerEffectsManagers.ObserveAdd().Subscribe(_ =>
            {
                foreach (var t in layerEffectsManagers)
                {
                    t.forceDisable = isForceDisableFx.Value;
                }
            });

            layerEffectsManagers.ObserveRemove().Subscribe(_ =>
            {
                foreach (var t in layerEffectsManagers)
                {
                    t.forceDisable = isForceDisableFx.Value;
                }
            });
        }

        protected override void OnNodeConnect(UIC3_Connection uIC_Connection)
        {
            base.OnNodeConnect(uIC_Connection);

            {
                if (uIC_Connection.point0.TryGetComponent<IOutputMaterialListChanged>(out IOutputMaterialListChanged outputMaterialList))
                {
                    onNodeConnectSubject.OnNext(outputMaterialList);
                }
            }
        }

        public void SetLayerEffectManager(LayerEffectsManager layerEffectsManager, IOutputMaterialListChanged outputMaterialList)
        {
            // Each material becomes one MaterialFxChainStep in the same order, so three materials
            // give three steps. A null Materials list gives no steps.
            layerEffectsManager.FxSteps = (outputMaterialList.Materials ?? new List<Material>()).Select(m => (IFxChainStep)new MaterialFxChainStep(m)).ToList();
            layerEffectsManagers.Add(layerEffectsManager);

            var disposable = new CompositeDisposable();
            disposable.Add(outputMaterialList.OnMaterialListAdd.Subscribe(a =>
            {
                layerEffectsManager.FxSteps = (outputMaterialList.Materials ?? new List<Material>()).Select(m => (IFxChainStep)new MaterialFxChainStep(m)).ToList();
            }));

            disposable.Add(outputMaterialList.OnMaterialListRemove.Subscribe(a =>
            {
                layerEffectsManager.FxSteps = (outputMaterialList.Materials ?? new List<Material>()).Select(m => (IFxChainStep)new MaterialFxChainStep(m)).ToList();
            }));

            // The output's fx-enable flag switches the manager's enabled state directly.
            disposable.Add(outputMaterialList.OnFxEnableChanged.Subscribe(value =>
            {
                layerEffectsManager.enabled = value;
            }));

            // All three subscriptions go in as one entry, so disconnect disposes them together at
            // the connection's index.
            disposableList.Add(disposable);
        }

        public void ForceDisableEffectManagers(bool b)
        {
            isForceDisableFx.Value = b;
        }

        protected override void OnNodeDisconnect(UIC3_Connection uIC_Connection)
        {
            int index = connectionList.IndexOf(uIC_Connection);
            connectionList.RemoveAt(index);
            // Assumes managers were added in connection order. With connections [A, B, C],
            // disconnecting B takes index 1 and removes the second manager.
            var layerEffectsManager = layerEffectsManagers[index];
            layerEffectsManagers.RemoveAt(index);
            // Destroy on a component removes only that component, not its GameObject.
            Destroy(layerEffectsManager);
            try
            {
                disposableList[index].Dispose();
                disposableList.RemoveAt(index);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        protected override void OnDestroy()
        {

        }
    }
}
