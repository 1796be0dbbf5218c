/*
 * Publishes a material list and an fx-enable flag to connected inputs. OnAdd and OnRemove pass
 * lists straight to subscribers without touching outputMaterialList, and OnNext(bool) stores and
 * emits the flag. CallOutput runs in the base class a frame after each new connection; it resends
 * the whole outputMaterialList as an add, followed by the current flag.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UniRx;
using RendaRo;
using TMPro;
using UnityEngine.UIElements;
using SymeVex.UIToolkit;

namespace SymeVex.ModularSystem
{
    public class MaterialListChangedOutput : OutputModuleAbstract, IOutputMaterialListChanged
    {
        public List<Material> outputMaterialList;

        Subject<List<Material>> outputMatListAddSubject = new Subject<List<Material>>();
        public IObservable<List<Material>> OnMaterialListAdd => outputMatListAddSubject;

        Subject<List<Material>> outputMatListRemoveSubject = new Subject<List<Material>>();
        public IObservable<List<Material>> OnMaterialListRemove => outputMatListRemoveSubject;

        /// <summary>
        /// Starts true, so a fresh connection is told effects are enabled until OnNext says
        /// otherwise.
        /// </summary>
        bool fxEnable = true;
        Subject<bool> boolSubject = new Subject<bool>();
        public IObservable<bool> OnFxEnableChanged => boolSubject;
        public List<Material> Materials => outputMaterialList;

        protected override void Start()
        {
            base.Start();
            // variableObj gets the list reference, so it sees later edits to that list but not a
            // reassignment of the field.
            variableObj = outputMaterialList;
        }

        public void OnAdd(List<Material> matList)
        {
            outputMatListAddSubject.OnNext(matList);
        }

        public void OnRemove(List<Material> matList)
        {
            outputMatListRemoveSubject.OnNext(matList);
        }

        public void OnNext(bool value)
        {
            fxEnable = value;
            boolSubject.OnNext(fxEnable);
        }

        protected override void CallOutput()
        {
            outputMatListAddSubject.OnNext(outputMaterialList);
            boolSubject.OnNext(fxEnable);
        }

        protected override void OnDestroy()
        {
            outputMatListAddSubject.Dispose();
            outputMatListRemoveSubject.Dispose();
            boolSubject.Dispose();
        }
    }
}
