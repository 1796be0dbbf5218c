/*
 * Turns several kinds of output into bare trigger pulses on OnTriggerChanged. Each matching
 * interface on the source point gets its own subscription. Trigger outputs pass through, while
 * bool, float and int outputs emit a pulse only when the value reaches a threshold and stay silent
 * otherwise.
 */
using System;
using UnityEngine;
using UniRx;
using RendaRo;
using TMPro;

namespace SymeVex.ModularSystem
{
    public class TriggerInput : InputModuleAbstract, IInputTrigger
    {
        Subject<Unit> inputTriggerSubject = new Subject<Unit>();
        public IObservable<Unit> OnTriggerChanged => inputTriggerSubject;

        /// <summary>
        /// Accepts Unit, bool, int and float, matching the four sources the connect handler
        /// subscribes to.
        /// </summary>
        public override bool IsEnableCast(object obj)
        {
            if (obj is Unit) return true;
            if (obj is bool) return true;
            if (obj is int) return true;
            if (obj is float) return true;

            return false;
        }

        protected override void OnNodeConnect(UIC3_Connection uIC_Connection)
        {
            base.OnNodeConnect(uIC_Connection);

            if (uIC_Connection.point0.TryGetComponent<IOutputTrigger>(out IOutputTrigger output))
            {
                disposableList.Add(output.OnTriggerChanged.Subscribe(value =>
                {
                    inputTriggerSubject.OnNext(value);
                }));
            }

            {

                if (uIC_Connection.point0.TryGetComponent<IOutputBool>(out IOutputBool outputBool))
                {
                    disposableList.Add(outputBool.OnBoolChanged.Subscribe(value =>
                    {
                        // Only true pulses and false emits nothing, so true, false, true gives two
                        // pulses.
                        if (value)
                        {
                            inputTriggerSubject.OnNext(Unit.Default);
                        }
                    }));
                }
            }
            {

                if (uIC_Connection.point0.TryGetComponent<IOutputFloat>(out IOutputFloat outputFloat))
                {
                    disposableList.Add(outputFloat.OnFloatChanged.Subscribe(value =>
                    {
                        // The threshold is 1. A value of 0.99 is ignored, while 1.0 and 3.5 each
                        // fire one pulse.
                        if (value >= 1f)
                        {
                            inputTriggerSubject.OnNext(Unit.Default);
                        }
                    }));
                }
            }
            {

                if (uIC_Connection.point0.TryGetComponent<IOutputInt>(out IOutputInt outputInt))
                {
                    disposableList.Add(outputInt.OnIntChanged.Subscribe(value =>
                    {
                        // The int is compared as a float, so 1 and 5 fire while 0 and -2 don't.
                        if (value >= 1f)
                        {
                            inputTriggerSubject.OnNext(Unit.Default);
                        }
                    }));
                }
            }
        }

        protected override void OnDestroy()
        {
            // Disposes every remaining subscription and then the subject. Subscriptions already
            // removed on disconnect are no longer in the list.
            foreach (var disposable in disposableList) disposable.Dispose();
            inputTriggerSubject.Dispose();
        }
    }
}
