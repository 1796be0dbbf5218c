/*
 * Stream operators that pass a value only while it has been repeated fewer than threshold times in
 * a row; a new value restarts the count.
 */
using System;
using System.Collections.Generic;
using UniRx;
using DG.Tweening.Core.Easing;
using UnityEngine;

namespace SymeVex {

    public static class RxExtensions {
        // 重複が一定回数以上見つかれば以後の重複値をストップ
        public static IObservable<T> StopOnRepeated<T>(this IObservable<T> source, int threshold = 3) {

            // The accumulator counts the current run: a differing value resets it to 1, an equal
            // one adds 1, and Where drops runs at or beyond threshold. Example with threshold 3:
            // A,A,A,A,B gives counts 1,2,3,4,1 and emits A,A,B. A threshold of 1 or less emits
            // nothing.
            var result = source.Scan(
                    (count: 0, lastValue: default(T), prevValue: default(T)),
                    (acc, value) =>
                        !EqualityComparer<T>.Default.Equals(value, acc.prevValue)
                        ? (1, value, value)          // 値が変わったのでリセット
                        : (acc.count + 1, value, value) // 同じ値が連続
                )
                .Where(x => x.count < threshold)
                .Select(x => x.lastValue);

            return result;
        }

        // 重複が一定回数以上見つかれば以後の重複値をストップ
        public static IObservable<float> StopOnRepeatedFloat(this IObservable<float> source, int threshold = 3, float tolerance = 0.0001f) {

            // Same run counting, but equal means a difference below tolerance from the immediately
            // previous value, so slow drift keeps counting. Example with tolerance 0.0001 and
            // threshold 3: 0.5, 0.50005, 0.5001 give counts 1,2,3, so the third is dropped.
            var result = source.Scan(
                    (count: 0, lastValue: 0f, prevValue: 0f),
                    (acc, value) =>
                        !(Mathf.Abs(value - acc.prevValue) < tolerance)
                        ? (1, value, value)            // 値が変わったのでリセット
                        : (acc.count + 1, value, value) // 同じ値が連続
                )
                .Where(x => x.count < threshold)
                .Select(x => x.lastValue);

            return result;
        }
    }
}
