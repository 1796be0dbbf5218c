/*
 * Merges the material-list add, material-list remove and fx-enable streams of every connected
 * output into three subjects of its own. For each connection it keeps one subscription in each of
 * three lists, all indexed in step with connectionList: disposableList holds the adds, and
 * removeSubscriptions and fxEnableSubscriptions hold the others. Added materials are also recorded
 * twice, once in the overall inputMatCache and once in a per-connection list. Disconnecting a
 * connection replays that connection's list on the remove stream before its subscriptions are
 * disposed.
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
    public class MaterialListChangedInput : InputModuleAbstract, IInputMaterialListChanged
    {
        Subject<List<Material>> inputMatListAddSubject = new Subject<List<Material>>();
        public IObservable<List<Material>> OnMaterialListAdd => inputMatListAddSubject;

        Subject<List<Material>> inputMatListRemoveSubject = new Subject<List<Material>>();
        public IObservable<List<Material>> OnMaterialListRemove => inputMatListRemoveSubject;

        Subject<bool> boolSubject = new Subject<bool>();
        public IObservable<bool> OnFxEnableChanged => boolSubject;

        List<IDisposable> removeSubscriptions = new List<IDisposable>();
        List<IDisposable> fxEnableSubscriptions = new List<IDisposable>();
        
        [SerializeField] List<Material> inputMatCache = new List<Material>();
        /// <summary>
        /// Keyed by connection. Each value is the same list object that the connection's add
        /// subscription appends to.
        /// </summary>
        Dictionary<UIC3_Connection, List<Material>> connectionMatCache = new Dictionary<UIC3_Connection, List<Material>>();

        public override bool IsEnableCast(object obj)
        {
            if (obj is List<Material>) return true;
            return false;
        }

        protected override void OnNodeConnect(UIC3_Connection uIC_Connection)
        {
            base.OnNodeConnect(uIC_Connection);
            // The other two lists are padded like disposableList, so they stay index-aligned too.
            while (removeSubscriptions.Count < disposableList.Count) removeSubscriptions.Add(Disposable.Empty);
            while (fxEnableSubscriptions.Count < disposableList.Count) fxEnableSubscriptions.Add(Disposable.Empty);

            {
                if (uIC_Connection.point0.TryGetComponent<IOutputMaterialListChanged>(out IOutputMaterialListChanged output))
                {
                    List<Material> connCache = new List<Material>();
                    // Assigning through the indexer replaces any earlier list if the same
                    // connection connects twice.
                    connectionMatCache[uIC_Connection] = connCache;
                    disposableList.Add(output.OnMaterialListAdd.Subscribe(value =>
                    {
                        inputMatListAddSubject.OnNext(value);
                        // Cache collects every material added so far, duplicates included; each
                        // connection also keeps its own list so disconnect can report them as removed.
                        inputMatCache.AddRange(value);
                        connCache.AddRange(value);
                    }));

                    // Remove events are forwarded unchanged and touch neither cache.
                    removeSubscriptions.Add(output.OnMaterialListRemove.Subscribe(value =>
                    {
                        inputMatListRemoveSubject.OnNext(value);
                    }));

                    fxEnableSubscriptions.Add(output.OnFxEnableChanged.Subscribe(value =>
                    {
                        boolSubject.OnNext(value);
                    }));
                }
            }
        }

        protected override void OnNodeDisconnect(UIC3_Connection uIC_Connection)
        {
            // Sends the materials added through the connection being disconnected as removed.
            if (connectionMatCache.TryGetValue(uIC_Connection, out List<Material> removedMats))
            {
                connectionMatCache.Remove(uIC_Connection);
                // Those materials are also taken out of the overall cache.
                foreach (Material m in removedMats) inputMatCache.Remove(m);
                // List.Remove drops only the first match for each material. If A added [m1, m2]
                // and B added [m2], inputMatCache goes from [m1, m2, m2] to [m2] when A
                // disconnects, and [m1, m2] is emitted.
                inputMatListRemoveSubject.OnNext(removedMats);
            }
            Debug.Log("??f");
            // The connection must be in connectionList. Otherwise IndexOf returns -1 and RemoveAt
            // throws before the try block is reached.
            int index = connectionList.IndexOf(uIC_Connection);
            connectionList.RemoveAt(index);
            try
            {
                // The three lists are disposed at the same index. If one is shorter, the exception
                // skips the remaining steps and is only written to the console.
                disposableList[index].Dispose();
                disposableList.RemoveAt(index);
                removeSubscriptions[index].Dispose();
                removeSubscriptions.RemoveAt(index);
                fxEnableSubscriptions[index].Dispose();
                fxEnableSubscriptions.RemoveAt(index);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        protected override void OnDestroy()
        {
            // Concat walks all three subscription lists, so each entry is disposed before the
            // subjects are.
            foreach (var disposable in disposableList.Concat(removeSubscriptions).Concat(fxEnableSubscriptions)) disposable.Dispose();
            inputMatListAddSubject.Dispose();
            inputMatListRemoveSubject.Dispose();
            boolSubject.Dispose();
        }
    }
}
