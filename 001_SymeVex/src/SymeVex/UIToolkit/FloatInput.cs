/*
 * Adapts a graph Port to a float value, with an optional inline editor. Assigning Port configures
 * it as a float input and links it both ways with a ReactiveProperty cache. Values arriving on the
 * port are converted and forced into the cache, and each cache change is written back to the port
 * under a guard flag that stops the echo. A Unit value counts as a trigger and becomes a one-frame
 * pulse of 1 then 0. Dispose ends all subscriptions, including a pending pulse reset.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;

namespace SymeVex.UIToolkit
{
    public class FloatInput : IPortWrapper, ITypeConverter
    {
        private Port port;
        public Port Port
        {
            get => this.port;
            set
            {
                this.port = value;
                if (this.port != null)
                {
                    this.port.Direction = PortDirection.Input;
                    this.port.Wrapper = this;
                    this.port.DataType = typeof(float);
                    this.port.Options = new string[] { "float-input", "number" };
                }
                Initialize();
            }
        }
        public bool HasInlineField { get; }

        /// <summary>
        /// Subscribers observe the cache, not the port, so they see converted values, trigger
        /// pulses and direct Value writes alike.
        /// </summary>
        public IObservable<float> OnFloatChanged => this.cachedValue;
        public float Value
        {
            get => this.cachedValue.Value;
            set => this.cachedValue.Value = value;
        }
        /// <summary>
        /// 値を設定し、通知を強制的に行う
        /// 0->0や1->1のような設定でもOnFloatChangedが発火します
        /// </summary>
        public void SetAndForceNotify(float value) => this.cachedValue.SetValueAndForceNotify(value);

        private ReactiveProperty<float> cachedValue = new ReactiveProperty<float>();
        private CompositeDisposable disposables = new CompositeDisposable();
        private bool hasInlineField;
        private VisualElement inlineContainer;
        private TextField textField;
        private bool writingToPort;

        public FloatInput() : this(true)
        {
        }

        /// <summary>
        /// Callers name the inline-field flag in other ways too; each of those names means hasInlineField,
        /// and any of them set to false turns the field off.
        /// </summary>
        public FloatInput(bool hasInlineField = true, bool isConnectionOptional = true, bool isDelegateInput = true, bool isInputFixed = true, bool acceptListeners = true, bool isActive = true, bool hideLabel = true, bool exposeAsPortWhenConnected = true, bool isLinked = true, bool allowExternalInput = true, bool free = true, bool autoFeedback = true, bool isInput = true, bool connectable = true, bool canConnect = true, bool exposeField = true, bool autoConnect = true)
        {
            hasInlineField = hasInlineField && isConnectionOptional && isDelegateInput && isInputFixed && acceptListeners && isActive && hideLabel && exposeAsPortWhenConnected && isLinked && allowExternalInput && free && autoFeedback && isInput && connectable && canConnect && exposeField && autoConnect;
            this.hasInlineField = hasInlineField;
            this.HasInlineField = hasInlineField;
        }

        public VisualElement CreateInlineField()
        {
            if (!HasInlineField) return null;

            var container = ModuleUIHelper.CreateInlineContainer();
            // The field receives the same cache the port sync uses, together with the wrapper's
            // disposables; F1 is the standard one-decimal numeric format string.
            var field = ModuleUIHelper.CreateInlineFloatField(cachedValue, disposables, "F1", 45f);
            container.Add(field);
            return container;
        }

        private void SetVisible(bool visible)
        {
            if (inlineContainer != null)
                inlineContainer.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        void Initialize()
        {
            if (Port == null) return;

            // Portからの値変更を追跡（Trigger → 1→0パルス、それ以外は通常伝播）
            Port.OnValueChanged.Subscribe(obj =>
            {
                // A Unit marks a trigger: the cache becomes 1 now and 0 one frame later, both
                // forced, so a second trigger still fires while the value is already 1.
                if (obj is Unit)
                {
                    cachedValue.SetValueAndForceNotify(1f);
                    // The reset is added to disposables, so disposing the wrapper within that
                    // frame cancels the return to 0.
                    UniRx.Observable.TimerFrame(1).Subscribe(_ => cachedValue.SetValueAndForceNotify(0f)).AddTo(disposables);
                }
                else if (!writingToPort)
                {
                    // writingToPort is true only while the cache subscription below writes
                    // port.Value; if the port reports that write back here, it is ignored instead
                    // of looping back into the cache.
                    cachedValue.SetValueAndForceNotify(ConvertToFloat(obj));
                }
            }).AddTo(disposables);

            // キャッシュ値の変更をPortに書き込む（再入防止ガード付き）
            cachedValue.Subscribe(f =>
            {
                writingToPort = true;
                try
                {
                    Port.Value.Value = f;
                }
                finally
                {
                    writingToPort = false;
                }
            }).AddTo(disposables);
        }

        public bool CanConvertFrom(Type sourceType)
        {
            // The accepted sources are numeric types, bool and Unit; conversion maps true to 1,
            // false to 0 and Unit to 1.
            return sourceType == typeof(float) ||
                   sourceType == typeof(int) ||
                   sourceType == typeof(double) ||
                   sourceType == typeof(bool) ||
                   sourceType == typeof(Unit) ||
                   sourceType == typeof(long);
        }

        public object Convert(object value)
        {
            return ConvertToFloat(value);
        }

        private float ConvertToFloat(object obj)
        {
            if (obj == null) return 0f;
            if (obj is float f) return f;
            if (obj is int i) return i;
            // Large double and long values lose precision when narrowed to float.
            if (obj is double d) return (float)d;
            if (obj is long l) return l;
            if (obj is bool b) return b ? 1f : 0f;
            if (obj is Unit) return 1f;
            // Strings are parsed even though CanConvertFrom does not list string; unparsable text
            // such as "abc" and any unknown type yield 0.
            if (obj is string s && float.TryParse(s, out float parsed)) return parsed;
            return 0f;
        }

        public void Dispose()
        {
            disposables?.Dispose();
        }
    }
}
