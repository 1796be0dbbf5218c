/*
 * Base for output points. Awake finds the connection point on the same GameObject, and Start
 * subscribes to its connect events. Each new connection then triggers the subclass's CallOutput
 * one frame later.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using UniRx;
using RendaRo;
using TMPro;

namespace SymeVex.ModularSystem
{
    public abstract class OutputModuleAbstract : MonoBehaviour
    {
        public object variableObj { get; protected set; }

        protected UIC3_ConnectionPoint_DalsaliaCustom uIC_Point;

        protected void Awake()
        {
            uIC_Point = this.GetComponent<UIC3_ConnectionPoint_DalsaliaCustom>();
        }

        protected virtual void Start()
        {
            uIC_Point.AddObservable.Subscribe(value =>
            {
                OnNodeConnect(value.Value);
            }).AddTo(this);
        }

        protected abstract void CallOutput();

        protected virtual void OnNodeConnect(UIC3_Connection uIC_Connection)
        {
            // Waiting one frame lets the input side's own connect handling, which subscribes to
            // this output, run before the value is sent.
            Observable.TimerFrame(1).Subscribe(_ =>
            {
                CallOutput();
            });
        }

        // 接続を解除して再接続することによってOutput側のイベントを発行させるためのもの
        public void ReconnectFromOut()
        {
            // Iterates a copy, so removing connections inside the loop can't disturb the
            // enumeration.
            foreach (var connection in uIC_Point.connectionsList.ToArray())
            {
                var point0 = connection.point0;
                var point1 = connection.point1;
                connection.Remove();
                point0.ConnectTo(point1);
            }
        }

        protected abstract void OnDestroy();
    }
}
