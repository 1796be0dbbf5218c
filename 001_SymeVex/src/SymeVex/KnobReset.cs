/*
 * Resets a VJUI knob to 1 on a double click. Pointer clicks are pushed into a subject, and a
 * repeating stream pairs each first click with a second click that comes within 0.2 seconds.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using Klak.VJUI;
using UniRx;
using System;


namespace SymeVex
{
    public class KnobReset : MonoBehaviour, IPointerClickHandler
    {
        private Subject<Unit> click = new Subject<Unit>();

        private Knob knob;

        void Start()
        {
            knob = GetComponent<Klak.VJUI.Knob>();


            ///ダブルクリックの取得・イベント
            click.Select(_ => false).Take(1)
                .Concat(
                    click.Select(_ => true)
                        .Take(TimeSpan.FromSeconds(0.2f)).Take(1))
                        .RepeatSafe().Subscribe(b =>
                        {
                            // The first click of each cycle yields false. A second click within
                            // 0.2 s of it yields true. If none comes, the cycle ends and
                            // RepeatSafe starts a new one.
                            if (b == true)
                            {
                                knob.value = 1;
                            }
                        }).AddTo(this);

        }




        public void OnPointerClick(PointerEventData eventData)
        {

            // Clicks before Start has subscribed reach no observer and are lost.
            click.OnNext(Unit.Default);
        }
    }
}
