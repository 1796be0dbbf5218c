/*
 * Reports pointer presses on a slider as a stream, emitting true on pointer down and false on
 * pointer up.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UniRx;

namespace SymeVex.Content
{
    //たとえばこれをSeekBarSliderでつかって、SeekBarがUseされているフラグを取得し、SeekBarUsedSubjectにOnNextを投げることで、SeekBarがUseされているかを通知する
    public class SliderPointChecker : MonoBehaviour,IPointerDownHandler,IPointerUpHandler
    {
        /// <summary>
        /// There is no replay: a subscriber added while the pointer is held does not learn the
        /// current state until the next up or down event.
        /// </summary>
        Subject<bool> isSeekBarUsedSubject = new Subject<bool>();
        public IObservable<bool> IsSeekBarUsedObservable => isSeekBarUsedSubject;
        public void OnPointerDown(PointerEventData eventData)
        {
            isSeekBarUsedSubject.OnNext(true);
        }
        public void OnPointerUp(PointerEventData eventData)
        {
            isSeekBarUsedSubject.OnNext(false);
        }
        
    }
}
