/*
 * Turns each message from the OSCManager's OnDataReceived stream into a readable line of its
 * address and typed values, keeps the latest 30 lines, and republishes the list through
 * OnDataReceived. The subscription is made in Start and tied to this component's lifetime by
 * AddTo.
 */
using UnityEngine;
using System.Collections.Generic;
using UniRx;

namespace SymeVex
{
    public class OSCMonitor : MonoBehaviour
    {
        [SerializeField] private OSCManager oscManager;

        [SerializeField] private List<string> oscMessageList = new List<string>();
        [SerializeField] private Subject<List<string>> OnDataReceivedSubject = new Subject<List<string>>();
        public System.IObservable<List<string>> OnDataReceived => OnDataReceivedSubject;

        private void Start()
        {
            oscManager.OnDataReceived.Subscribe(message =>
            {
                // Example: address /a with values 3 and true gives "/a: 3 type:intTrue type:bool";
                // values are joined with no separator, and any other value type is left out.
                string messageStr = message.address + ": ";
                foreach (var value in message.values)
                {
                    if (value is int)
                    {
                        messageStr += ((int)value) + " type:int";
                    }
                    else if (value is float)
                    {
                        messageStr += ((float)value) + " type:float";
                    }
                    else if (value is string)
                    {
                        messageStr += ((string)value) + " type:string";
                    }
                    else if (value is bool)
                    {
                        messageStr += ((bool)value) + " type:bool";
                    }
                    else if (value is byte[])
                    {
                        messageStr += "byte[" + ((byte[])value).Length + "]" + " type:byte[]";
                    }
                }
                
                oscMessageList.Add(messageStr);
                
                // The oldest line is dropped once the count passes 30, so at most 30 lines stay.
                if (oscMessageList.Count > 30)
                {
                    oscMessageList.RemoveAt(0);
                }
                
                // The same list instance is sent each time, not a copy.
                OnDataReceivedSubject.OnNext(oscMessageList);
            }).AddTo(this);
        }
    }
}
