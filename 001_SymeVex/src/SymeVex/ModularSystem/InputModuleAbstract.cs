using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using UniRx;
using RendaRo;
using TMPro;
using Cysharp.Threading.Tasks;

namespace SymeVex.ModularSystem
{
    /// <summary>
    /// Base for input ports. Subclasses keep connectionList and disposableList index-aligned: entry
    /// i of each belongs to the same connection.
    /// </summary>
    public abstract class InputModuleAbstract : MonoBehaviour
    {
        [Header("Pointとの連携")]
        protected UIC3_ConnectionPoint_DalsaliaCustom uic3ConnectionPointDalsaliaCustom;

        [Header("ConnectionList")]
        [SerializeField] protected List<UIC3_Connection> connectionList = new List<UIC3_Connection>();

        protected List<IDisposable> disposableList = new List<IDisposable>();

        public abstract bool IsEnableCast(object obj);

        protected void Awake()
        {
            // Must run before Start, which subscribes through this component.
            uic3ConnectionPointDalsaliaCustom = this.gameObject.GetComponent<UIC3_ConnectionPoint_DalsaliaCustom>();
        }

        protected virtual void Start()
        {
            SubscribeUIC_NodeObservable();
        }

        protected void SubscribeUIC_NodeObservable()
        {
            // Subscriptions are tied to this object's lifetime through AddTo.
            uic3ConnectionPointDalsaliaCustom.AddObservable.Subscribe(value =>
            {
                OnNodeConnect(value.Value);
            }).AddTo(this);

            uic3ConnectionPointDalsaliaCustom.RemoveObservable.Subscribe(value =>
            {
                OnNodeDisconnect(value.Value);
            }).AddTo(this);
        }

        protected virtual void OnNodeConnect(UIC3_Connection uIC_Connection)
        {
            // An earlier connection whose output matched no handled interface added no disposable;
            // an empty one stands in for it so the two lists stay index-aligned.
            while (disposableList.Count < connectionList.Count) disposableList.Add(Disposable.Empty);
            connectionList.Add(uIC_Connection);
        }

        protected virtual void OnNodeDisconnect(UIC3_Connection uIC_Connection)
        {
            // Assumes the connection was registered by OnNodeConnect; IndexOf returning -1 would
            // make RemoveAt throw outside the try.
            int indexOfdList = connectionList.IndexOf(uIC_Connection);
            connectionList.RemoveAt(indexOfdList);
            // The last connection, if its output matched no handled interface, has no disposable
            // yet, so the index can be out of range; the exception is swallowed.
            try
            {
                disposableList[indexOfdList].Dispose();
                disposableList.RemoveAt(indexOfdList);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        // 接続を解除して再接続することによってOutput側のイベントを発行させるためのもの
        public void ReconnectFromIn()
        {
            // ToArray snapshots the list because Remove fires the disconnect handler, which edits
            // connectionList while iterating.
            foreach (var connection in connectionList.ToArray())
            {
                var point0 = connection.point0;
                var point1 = connection.point1;
                connection.Remove();
                // Reconnecting raises the add event again, and the output resends its current
                // value one frame later.
                point0.ConnectTo(point1);
            }
        }

        protected abstract void OnDestroy();
    }
}
