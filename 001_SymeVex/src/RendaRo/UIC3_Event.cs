/*
 * Maps each UIC3EventTypes value to a UnityEvent<T> so that callers can subscribe, unsubscribe and
 * fire listeners by event type. StartListening creates the event for a type on its first
 * subscription. StopListening and TriggerEvent do nothing for a type that was never subscribed.
 */
using UnityEngine;
using UnityEngine.Events;
using System.Collections.Generic;

namespace RendaRo
{
    /// <summary>
    /// A concrete subclass lets the generic UnityEvent be marked serializable.
    /// </summary>
    [System.Serializable]
    public class UIC3_Event<T> : UnityEvent<T> { }
    
    public class UIC3_EventManager<T>
    {
        private Dictionary <UIC3EventTypes, UIC3_Event <T>> _eventDictionaryObject;
        public UIC3_EventManager(){
            if(_eventDictionaryObject == null){
                _eventDictionaryObject = new Dictionary<UIC3EventTypes,UIC3_Event<T>>();
            }
        }

        public void StartListening(UIC3EventTypes eventName, UnityAction <T>listener){
            UIC3_Event <T> thisEvent = null;
            if( _eventDictionaryObject.TryGetValue(eventName, out thisEvent)){
                thisEvent.AddListener(listener);
            }else{
                thisEvent = new UIC3_Event<T>();
                thisEvent.AddListener(listener);
                _eventDictionaryObject.Add(eventName, thisEvent);
            }
        }
        public void StopListening(UIC3EventTypes eventName, UnityAction <T>listener){
            UIC3_Event <T> thisEvent = null;
            if(_eventDictionaryObject.TryGetValue(eventName, out thisEvent)){
                thisEvent.RemoveListener(listener);
            }
        }
        public void TriggerEvent(UIC3EventTypes eventName, T obj){
            UIC3_Event <T> thisEvent = null;
            if(_eventDictionaryObject.TryGetValue(eventName, out thisEvent)){
                // Calls every listener added for that type, passing obj.
                thisEvent.Invoke(obj);
            }
        }
    }
}
