/*
 * Builds UI Toolkit controls that stay two-way bound to UniRx ReactiveProperty values, plus a few
 * unbound helpers such as buttons, previews and gauges. Each bound factory fills the control from
 * the property's current value and registers UI callbacks that write user edits back to the
 * property. It also subscribes to the property so outside changes reach the control through
 * SetValueWithoutNotify, which keeps those updates from re-firing the write-back callback and
 * looping. Subscriptions are tied to a MonoBehaviour owner or a CompositeDisposable, and most text
 * fields commit only on focus loss or Enter while ignoring outside updates during editing. Numeric
 * text fields also get the right-drag scrub from AttachScrub, and the preview and gauge elements
 * poll on a 100 ms scheduler instead of subscribing.
 */
using System;
using System.Collections.Generic;
using UniRx;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.ModularSystemV2;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// ReactivePropertyからUI Toolkitのコントロールを生成するヘルパークラス
    /// </summary>
    public static class ModuleUIHelper
    {
        /// <summary>
        /// FloatProperty用のTextFieldを生成
        /// </summary>
        /// <param name="valueProperty">ベースとなるFloatProperty</param>
        /// <param name="owner">Disposable用のオーナー</param>
        /// <param name="format">表示フォーマット</param>
        /// <returns>生成されたTextField</returns>
        public static TextField CreateFloatField(
            ReactiveProperty<float> valueProperty,
            MonoBehaviour owner,
            string format = "F2"
        )
        {
            // The text starts as the property value run through format; with the default "F2", a
            // value of 1.5 shows as "1.50".
            var field = new TextField
            {
                value = valueProperty.Value.ToString(format),
            };
            // This local is captured by the focus callbacks and the subscription below. It stops a
            // property change that arrives while the user is typing from overwriting the text in
            // progress.
            bool isFocused = false;
            field.RegisterCallback<FocusInEvent>(_ => isFocused = true);
            field.RegisterCallback<FocusOutEvent>(evt =>
            {
                isFocused = false;
                // フォーカスを失った際に値を反映し、パースできなければ表示を戻す
                if (float.TryParse(field.value, out float result))
                {
                    // float.TryParse with no culture argument uses the current culture's number
                    // format, so the accepted decimal separator follows the system settings.
                    valueProperty.Value = result;
                }
                else
                {
                    // 不正な値の場合は元の表示値に戻す
                    field.SetValueWithoutNotify(valueProperty.Value.ToString(format));
                }
            });
            // 入力中ではなく、Enterキーで確定したときに反映する
            field.RegisterCallback<KeyDownEvent>(evt =>
            {
                // Return and keypad Enter both commit. If parsing fails, the property is left
                // alone, and the Blur below raises FocusOut, whose handler restores the formatted
                // value.
                if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
                {
                    if (float.TryParse(field.value, out float result))
                    {
                        valueProperty.Value = result;
                    }
                    // On success the FocusOut handler parses the same text again. UniRx
                    // ReactiveProperty does not notify when the new value equals the current one,
                    // so subscribers see a single change.
                    field.Blur();
                    // Stopping propagation keeps the Enter press from reaching key handlers on
                    // parent elements.
                    evt.StopPropagation();
                }
            });
            // UniRx ReactiveProperty pushes its current value to a new subscriber right away, so
            // this also runs once immediately. AddTo(owner) disposes the subscription when the
            // owner's GameObject is destroyed.
            valueProperty
                .Subscribe(value =>
                {
                    if (!isFocused && field != null)
                    {
                        field.SetValueWithoutNotify(value.ToString(format));
                    }
                })
                .AddTo(owner);

            // Scrubbing reads the live value when a drag starts and writes raw floats back, so the
            // text refreshes through the subscription above.
            AttachScrub(field, () => valueProperty.Value, v => valueProperty.Value = v);

            return field;
        }

        /// <summary>
        /// IntProperty用のTextFieldを生成
        /// </summary>
        public static TextField CreateIntField(ReactiveProperty<int> valueProperty, MonoBehaviour owner)
        {
            // This follows the same commit-on-blur-or-Enter pattern as CreateFloatField, but uses
            // plain integer text with no format.
            var field = new TextField
            {
                value = valueProperty.Value.ToString(),
            };
            bool isFocused = false;
            field.RegisterCallback<FocusInEvent>(evt => isFocused = true);
            field.RegisterCallback<FocusOutEvent>(evt =>
            {
                isFocused = false;
                if (int.TryParse(field.value, out int result))
                {
                    valueProperty.Value = result;
                }
                else
                {
                    field.SetValueWithoutNotify(valueProperty.Value.ToString());
                }
            });
            field.RegisterCallback<KeyDownEvent>(evt =>
            {
                if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
                {
                    if (int.TryParse(field.value, out int result))
                    {
                        valueProperty.Value = result;
                    }
                    field.Blur();
                    evt.StopPropagation();
                }
            });
            valueProperty
                .Subscribe(value =>
                {
                    if (!isFocused && field != null)
                    {
                        field.SetValueWithoutNotify(value.ToString());
                    }
                })
                .AddTo(owner);

            // Scrub results are rounded because the property is an int. For example, starting from
            // 10 the step is 0.1 per pixel, so a 30-pixel drag gives 13.0, which becomes 13.
            // Starting from 0 the minimum step of 0.005 applies, so a 200-pixel drag is needed to
            // add 1.0 before rounding.
            AttachScrub(field, () => valueProperty.Value, v => valueProperty.Value = Mathf.RoundToInt(v));

            return field;
        }

        /// <summary>
        /// StringProperty用の複数行テキストエリアTextFieldを生成
        /// </summary>
        /// <param name="valueProperty">ベースとなるStringProperty</param>
        /// <param name="owner">Disposable用のオーナー</param>
        /// <param name="height">テキストエリアの高さ</param>
        public static TextField CreateBodyField(
            ReactiveProperty<string> valueProperty,
            MonoBehaviour owner,
            float height
        )
        {
            // A null property value is shown as an empty string.
            var field = new TextField
            {
                value = valueProperty.Value ?? "",
                multiline = true,
            };
            field.style.height = height;
            // 長い文章でもノード横幅を押し広げないよう、折り返し表示＋縮小可
            field.style.minWidth = 0;
            field.style.flexShrink = 1;
            // Normal white-space wraps long lines inside the box instead of extending a single
            // line sideways.
            field.style.whiteSpace = WhiteSpace.Normal;
            // The vertical scroller appears only when the wrapped text is taller than the given
            // height.
            field.verticalScrollerVisibility = ScrollerVisibility.Auto;

            bool isFocused = false;
            field.RegisterCallback<FocusInEvent>(_ => isFocused = true);
            // Edits are written on every change (see below), so focus loss only needs to catch up
            // with outside changes. The subscription skipped those while the field had focus.
            field.RegisterCallback<FocusOutEvent>(_ =>
            {
                isFocused = false;
                string v = valueProperty.Value ?? "";
                if (field.value != v)
                {
                    field.SetValueWithoutNotify(v);
                }
            });
            // Unlike the single-line fields, every keystroke writes straight to the property, with
            // null coerced to "".
            field.RegisterValueChangedCallback(evt =>
            {
                valueProperty.Value = evt.newValue ?? "";
            });
            valueProperty
                .Subscribe(v =>
                {
                    // While focused, outside updates are skipped so the text and caret are not
                    // replaced mid-edit. The FocusOut handler applies the latest value afterwards.
                    if (isFocused)
                    {
                        return;
                    }
                    field.SetValueWithoutNotify(v ?? "");
                })
                .AddTo(owner);

            return field;
        }

        /// <summary>
        /// StringProperty用のTextFieldを生成
        /// </summary>
        public static TextField CreateStringField(ReactiveProperty<string> valueProperty, MonoBehaviour owner)
        {
            var field = new TextField
            {
                value = valueProperty.Value,
            };
            bool isFocused = false;
            field.RegisterCallback<FocusInEvent>(evt => isFocused = true);
            field.RegisterCallback<FocusOutEvent>(evt =>
            {
                isFocused = false;
                // Each focus loss writes the current text with no validation. An unchanged string
                // causes no notification because ReactiveProperty ignores equal values.
                valueProperty.Value = field.value;
            });
            field.RegisterCallback<KeyDownEvent>(evt =>
            {
                if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
                {
                    // Enter commits first and then blurs. The FocusOut handler then writes the
                    // same string again, which causes no second notification.
                    valueProperty.Value = field.value;
                    field.Blur();
                    evt.StopPropagation();
                }
            });
            valueProperty
                .Subscribe(value =>
                {
                    if (!isFocused && field != null)
                    {
                        field.SetValueWithoutNotify(value);
                    }
                })
                .AddTo(owner);
            return field;
        }

        /// <summary>
        /// FloatProperty用のSliderを生成
        /// </summary>
        public static Slider CreateSlider(
            ReactiveProperty<float> valueProperty,
            MonoBehaviour owner,
            float minValue = 0f,
            float maxValue = 1f
        )
        {
            // The slider's range is fixed here from minValue and maxValue and does not follow
            // later changes to either argument.
            var slider = new Slider(minValue, maxValue) { value = valueProperty.Value };
            // The slider has no focus gating; each drag step writes to the property immediately.
            slider.RegisterValueChangedCallback(evt =>
            {
                valueProperty.Value = evt.newValue;
            });
            // SetValueWithoutNotify moves the handle without raising the value-changed callback
            // above, which would otherwise write the same value back.
            valueProperty.Subscribe(value =>
            {
                slider.SetValueWithoutNotify(value);
            }).AddTo(owner);
            return slider;
        }

        /// <summary>
        /// Bool用のToggleを生成
        /// </summary>
        public static Toggle CreateToggle(
            ReactiveProperty<bool> valueProperty,
            MonoBehaviour owner,
            string label = ""
        )
        {
            // With the default empty label, the toggle shows only its checkbox.
            var toggle = new Toggle(label) { value = valueProperty.Value };
            toggle.RegisterValueChangedCallback(evt =>
            {
                valueProperty.Value = evt.newValue;
            });
            valueProperty.Subscribe(value =>
            {
                toggle.SetValueWithoutNotify(value);
            }).AddTo(owner);
            return toggle;
        }

        /// <summary>
        /// 簡易ボタンUI生成（引数や値が要らないトリガーなどに使用）
        /// </summary>
        public static Button CreateButton(string text, Action onClick)
        {
            // The button is not bound to any property, so there is no subscription to dispose;
            // onClick runs on each click.
            var btn = new Button(onClick)
            {
                text = text
            };
            return btn;
        }

        /// <summary>
        /// 指定したテクスチャ取得関数から内部で RenderTexture をポーリング取得して表示する Image コンポーネント
        /// （ポーリング間隔は 100 ms 固定）
        /// </summary>
        /// <param name="textureGetter">表示したい RenderTexture を返す関数</param>
        public static VisualElement CreateTexturePreview(Func<RenderTexture> textureGetter)
        {
            // The base size of 192 by 108 is a 16:9 box, and the click handler below scales it.
            var container = new VisualElement();
            container.style.width = 192;
            container.style.height = 108;
            container.style.marginTop = 4;
            container.style.marginBottom = 4;
            container.style.alignSelf = Align.Center;
            container.style.backgroundColor = UnityEngine.Color.black;
            container.style.borderTopLeftRadius = 4;
            container.style.borderTopRightRadius = 4;
            container.style.borderBottomLeftRadius = 4;
            container.style.borderBottomRightRadius = 4;
            container.style.borderTopWidth = 1;
            container.style.borderBottomWidth = 1;
            container.style.borderLeftWidth = 1;
            container.style.borderRightWidth = 1;

            var normalBorder = new UnityEngine.Color(0.3f, 0.3f, 0.3f);
            container.style.borderTopColor = normalBorder;
            container.style.borderBottomColor = normalBorder;
            container.style.borderLeftColor = normalBorder;
            container.style.borderRightColor = normalBorder;

            // This uses the same class that AttachScrub and the inline fields add to their
            // targets.
            container.AddToClassList("non-draggable-node-ui");
            container.AddToClassList("port-inline-field");

            // ScaleToFit keeps the texture's aspect ratio inside the box, leaving black bars if
            // the ratio differs.
            var image = new Image
            {
                scaleMode = UnityEngine.ScaleMode.ScaleToFit
            };
            image.style.width = Length.Percent(100);
            image.style.height = Length.Percent(100);

            container.Add(image);

            // クリックで拡大/縮小
            bool enlarged = false;
            // Each click flips between the base size and 2.5 times that size, which is 480 by 270,
            // and swaps the border to blue while enlarged. StopPropagation keeps the click from
            // reaching parent elements.
            container.RegisterCallback<ClickEvent>(evt =>
            {
                enlarged = !enlarged;
                float scale = enlarged ? 2.5f : 1f;
                container.style.width = 192 * scale;
                container.style.height = 108 * scale;
                var borderColor = enlarged ? new UnityEngine.Color(0.4f, 0.6f, 1f) : normalBorder;
                container.style.borderTopColor = borderColor;
                container.style.borderBottomColor = borderColor;
                container.style.borderLeftColor = borderColor;
                container.style.borderRightColor = borderColor;
                evt.StopPropagation();
            });

            // This holds the texture reference last given to the Image, so the poll below
            // reassigns the image only when the getter returns a different object.
            RenderTexture displayedTexture = null;

            // グローバル表示制御(GlobalPreviewEnabled)がOFFの間は非表示にしてテクスチャの取得を止め、
            // ONの間はテクスチャが変わったときだけImageに反映する
            container.schedule.Execute(() =>
            {
                // This is read on every tick, so toggling FxShaderModule.GlobalPreviewEnabled
                // shows or hides every preview within about 100 ms. While it is off, textureGetter
                // is not called at all.
                bool previewEnabled = FxShaderModule.GlobalPreviewEnabled.Value;
                container.style.display = previewEnabled ? DisplayStyle.Flex : DisplayStyle.None;
                if (!previewEnabled)
                {
                    return;
                }

                // A null getter yields null. Because displayedTexture also starts as null, nothing
                // is assigned until a texture appears; if a shown texture later turns null, the
                // image is cleared.
                var tex = textureGetter?.Invoke();
                if (tex == displayedTexture)
                {
                    return;
                }

                displayedTexture = tex;
                image.image = tex;
            }).Every(100); // 10hz

            return container;
        }

        /// <summary>
        /// Enum用のDropdownを生成
        /// </summary>
        public static EnumField CreateEnumDropdown<T>(
            ReactiveProperty<T> valueProperty,
            MonoBehaviour owner
        ) where T : System.Enum
        {
            // Passing the current value to the constructor gives the EnumField its enum type and
            // choices.
            var dropdown = new EnumField(valueProperty.Value)
            {
                value = valueProperty.Value
            };
            dropdown.RegisterValueChangedCallback(evt =>
            {
                // evt.newValue is typed as System.Enum, so it is cast back to T before being
                // stored.
                valueProperty.Value = (T)evt.newValue;
            });
            valueProperty
                .Subscribe(value =>
                {
                    dropdown.SetValueWithoutNotify(value);
                })
                .AddTo(owner);
            return dropdown;
        }

        /// <summary>
        /// 文字列 value + 文字列 options の検索付きドロップダウン
        /// </summary>
        public static SearchableDropdown CreateSearchableDropdown(
            string label,
            ReactiveProperty<string> valueProperty,
            System.Func<System.Collections.Generic.IReadOnlyList<ControlOption>> optionsProvider,
            MonoBehaviour owner,
            string favoritesKey = null
        )
        {
            // The optionsProvider delegate and favoritesKey are handed to SearchableDropdown
            // unchanged; a null favoritesKey is the default.
            var dropdown = new SearchableDropdown(label, optionsProvider, favoritesKey);
            // The initial value is set without notification, so creating the dropdown does not
            // raise ValueChanged and write the property back.
            dropdown.SetValueWithoutNotify(valueProperty.Value);
            // SearchableDropdown reports user choices through its ValueChanged event rather than a
            // UI Toolkit change callback.
            dropdown.ValueChanged += value => valueProperty.Value = value;
            valueProperty
                .Subscribe(value => dropdown.SetValueWithoutNotify(value))
                .AddTo(owner);
            return dropdown;
        }

        /// <summary>
        /// 横並びコンテナを生成するヘルパー（ノードの端子に沿ったパラメーター）
        /// </summary>
        public static VisualElement CreateInlineContainer()
        {
            // The container only lays its children out in a row with a dark rounded background;
            // callers add the controls.
            var container = new VisualElement();
            container.AddToClassList("port-inline-field");
            container.style.flexDirection = FlexDirection.Row;
            container.style.backgroundColor = new UnityEngine.Color(0.15f, 0.15f, 0.18f);
            container.style.borderTopLeftRadius = 3;
            container.style.borderTopRightRadius = 3;
            container.style.borderBottomLeftRadius = 3;
            container.style.borderBottomRightRadius = 3;
            container.style.paddingLeft = 4;
            container.style.paddingRight = 4;
            container.style.paddingTop = 1;
            container.style.paddingBottom = 1;
            container.style.marginRight = 4;
            return container;
        }

        /// <summary>
        /// 任意の VisualElement に右ドラッグで値を増減するスクラブ操作を付与する。
        /// 値はドラッグ開始時の値からの横方向の移動量に比例して変化する。
        /// ノードのドラッグに伝搬しないよう、右ボタンのイベントは TrickleDown で止める
        /// </summary>
        public static void AttachScrub(VisualElement target, Func<float> getValue, Action<float> setValue)
        {
            // A null target returns without registering anything.
            if (target == null)
            {
                return;
            }

            // This marks the target with the class the node UI elsewhere also applies to its
            // editable elements, and adds it only if it is missing.
            if (!target.ClassListContains("non-draggable-node-ui"))
            {
                target.AddToClassList("non-draggable-node-ui");
            }

            // These locals are captured per call, so each target keeps its own drag state.
            // maybeScrub means the right button is down; scrubbing means the pointer has moved
            // past the dead zone.
            bool maybeScrub = false;
            bool scrubbing = false;
            Vector2 startPos = Vector2.zero;
            float startValue = 0f;

            // Registering in the TrickleDown phase runs this before child and bubble-phase
            // handlers. Stopping propagation then keeps the right press away from them. Capturing
            // the pointer keeps move and up events coming even when the cursor leaves the element.
            target.RegisterCallback<PointerDownEvent>(evt =>
            {
                if (evt.button != (int)MouseButton.RightMouse)
                {
                    return;
                }

                maybeScrub = true;
                scrubbing = false;
                startPos = evt.position;
                // The start value is read once here. Each move computes from this value and the
                // total offset rather than adding per-event deltas, so small errors never pile up.
                startValue = getValue();
                PointerCaptureHelper.CapturePointer(target, evt.pointerId);
                evt.StopPropagation();
            }, TrickleDown.TrickleDown);

            target.RegisterCallback<PointerMoveEvent>(evt =>
            {
                if (!maybeScrub)
                {
                    return;
                }

                // pressedButtons is a bitmask indexed by MouseButton, so the right button is bit 1
                // (mask 2). If that bit is clear, the right button is no longer held and the drag
                // state is reset.
                if ((evt.pressedButtons & (1 << (int)MouseButton.RightMouse)) == 0)
                {
                    maybeScrub = false;
                    scrubbing = false;
                    return;
                }

                float dx = evt.position.x - startPos.x;
                // A 2-pixel dead zone keeps a plain right click from changing the value. Blur ends
                // text editing and clears the bound field's isFocused flag, so its subscription
                // can refresh the text during the drag.
                if (!scrubbing && Mathf.Abs(dx) > 2f)
                {
                    scrubbing = true;
                    target.Blur();
                }

                if (scrubbing)
                {
                    // 1ピクセルあたり開始値の1%（最小0.005）。shift で1/10
                    float step = Mathf.Max(0.005f, Mathf.Abs(startValue) * 0.01f);
                    if (evt.shiftKey)
                    {
                        step *= 0.1f;
                    }

                    setValue(startValue + dx * step);
                    // Events are only stopped once scrubbing has begun, so small right-button
                    // movements inside the dead zone still propagate.
                    evt.StopPropagation();
                }
            }, TrickleDown.TrickleDown);

            target.RegisterCallback<PointerUpEvent>(evt =>
            {
                if (evt.button != (int)MouseButton.RightMouse)
                {
                    return;
                }

                // The capture taken on pointer down is released here, but only if this target
                // still holds it for this pointer.
                if (PointerCaptureHelper.HasPointerCapture(target, evt.pointerId))
                {
                    PointerCaptureHelper.ReleasePointer(target, evt.pointerId);
                }

                evt.StopPropagation();
                maybeScrub = false;
                scrubbing = false;
            }, TrickleDown.TrickleDown);
        }


        /// <summary>
        /// 小型(小文字)のFloatField (TextField)をパイプライン端子(PortLabel)の横に配置する用
        /// </summary>
        public static TextField CreateInlineFloatField(
            ReactiveProperty<float> valueProperty,
            CompositeDisposable disposableContainer,
            string format = "F1",
            float width = 45f
        )
        {
            // This is the compact variant: one decimal by default ("F1"), a 45-pixel width and a
            // 9-point font. Its lifetime is tied to a CompositeDisposable instead of a
            // MonoBehaviour.
            var textField = new TextField
            {
                value = valueProperty.Value.ToString(format),
            };
            textField.style.width = width;
            textField.style.fontSize = 9;
            textField.style.marginTop = 0;
            textField.style.marginBottom = 0;
            textField.style.backgroundColor = new UnityEngine.Color(0.1f, 0.1f, 0.12f);
            textField.AddToClassList("non-draggable-node-ui");

            bool isFocused = false;
            textField.RegisterCallback<FocusInEvent>(_ => isFocused = true);
            textField.RegisterCallback<FocusOutEvent>(evt =>
            {
                isFocused = false;
                if (float.TryParse(textField.value, out float result))
                {
                    valueProperty.Value = result;
                }
                else
                {
                    textField.SetValueWithoutNotify(valueProperty.Value.ToString(format));
                }
            });
            textField.RegisterCallback<KeyDownEvent>(evt =>
            {
                if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
                {
                    if (float.TryParse(textField.value, out float result))
                    {
                        valueProperty.Value = result;
                    }
                    textField.Blur();
                    evt.StopPropagation();
                }
            });

            // The subscription lives until disposableContainer is disposed, so the caller must
            // dispose it when the field's owner is torn down.
            valueProperty.Subscribe(value =>
            {
                if (!isFocused)
                {
                    textField.SetValueWithoutNotify(value.ToString(format));
                }
            }).AddTo(disposableContainer);

            // Scrubbing writes raw floats, which this field then shows through its format, for
            // example 1.23 shows as "1.2" with "F1".
            AttachScrub(textField, () => valueProperty.Value, v => valueProperty.Value = v);

            return textField;
        }

        /// <summary>
        /// 小型(小文字)のIntField (TextField)をパイプライン端子(PortLabel)の横に配置する用
        /// </summary>
        public static TextField CreateInlineIntField(
            ReactiveProperty<int> valueProperty,
            CompositeDisposable disposableContainer,
            float width = 45f
        )
        {
            var textField = new TextField
            {
                value = valueProperty.Value.ToString(),
            };
            textField.style.width = width;
            textField.style.fontSize = 9;
            textField.style.marginTop = 0;
            textField.style.marginBottom = 0;
            textField.style.backgroundColor = new UnityEngine.Color(0.1f, 0.1f, 0.12f);
            textField.AddToClassList("non-draggable-node-ui");

            textField.RegisterCallback<FocusOutEvent>(evt =>
            {
                // Text that parses as an int is committed on focus loss.
                if (int.TryParse(textField.value, out int result))
                {
                    valueProperty.Value = result;
                }
            });
            textField.RegisterCallback<KeyDownEvent>(evt =>
            {
                if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
                {
                    if (int.TryParse(textField.value, out int result))
                    {
                        valueProperty.Value = result;
                    }
                    textField.Blur();
                }
            });

            valueProperty.Subscribe(value =>
            {
                textField.SetValueWithoutNotify(value.ToString());
            }).AddTo(disposableContainer);

            // Scrub results are rounded to whole numbers, as in CreateIntField.
            AttachScrub(textField, () => valueProperty.Value, v => valueProperty.Value = Mathf.RoundToInt(v));

            return textField;
        }

        /// <summary>
        /// パイプライン端子に並べる、値の大きさを表示するミニゲージ（0〜1 程度の値を表示する用途）
        /// </summary>
        public static VisualElement CreateMiniValueBar(
            System.Func<float> getValue,
            float min = 0f,
            float max = 1f,
            UnityEngine.Color? fillColor = null
        )
        {
            var bar = new VisualElement();
            bar.style.height = 4;
            bar.style.marginTop = 2;
            bar.style.marginBottom = 2;
            bar.style.backgroundColor = new UnityEngine.Color(0.12f, 0.12f, 0.15f);
            bar.style.borderTopLeftRadius = 2;
            bar.style.borderTopRightRadius = 2;
            bar.style.borderBottomLeftRadius = 2;
            bar.style.borderBottomRightRadius = 2;
            // Hidden overflow clips the fill to the bar's rounded corners.
            bar.style.overflow = Overflow.Hidden;
            bar.AddToClassList("port-inline-field");

            var fill = new VisualElement();
            fill.style.height = Length.Percent(100);
            fill.style.width = Length.Percent(0);
            fill.style.backgroundColor = fillColor ?? new UnityEngine.Color(0.35f, 0.75f, 0.55f);
            bar.Add(fill);

            // The bar polls getValue every 100 ms instead of subscribing, so it can show any value
            // source. Ticks are skipped while NodeBehaviour.IsElementShown reports the bar as not
            // shown.
            bar.schedule.Execute(() =>
            {
                // 表示されていない間は更新しない
                if (!NodeBehaviour.IsElementShown(bar))
                {
                    return;
                }

                // For example, with min 0 and max 1 a value of 0.25 fills 25%, and 1.5 is clamped
                // to 100%. If max is equal to or below min, the range test fails and the fill
                // stays empty instead of dividing by zero or a negative number.
                float range = max - min;
                float normalized = range > 0.000001f
                    ? Mathf.Clamp01((getValue() - min) / range)
                    : 0f;
                fill.style.width = Length.Percent(normalized * 100f);
            }).Every(100);

            return bar;
        }

        /// <summary>
        /// 小型のToggle (CheckBox) をパイプライン端子(PortLabel)の横に配置する用
        /// </summary>
        public static Toggle CreateInlineToggle(
            ReactiveProperty<bool> valueProperty,
            CompositeDisposable disposableContainer
        )
        {
            // The toggle is built without a label so that it fits beside a port label.
            var toggle = new Toggle
            {
                value = valueProperty.Value,
            };
            toggle.style.marginTop = 0;
            toggle.style.marginBottom = 0;
            toggle.AddToClassList("non-draggable-node-ui");

            toggle.RegisterValueChangedCallback(evt =>
            {
                valueProperty.Value = evt.newValue;
            });

            valueProperty.Subscribe(value =>
            {
                toggle.SetValueWithoutNotify(value);
            }).AddTo(disposableContainer);

            return toggle;
        }

        /// <summary>
        /// 小型のColorField を配置する用
        /// </summary>
        public static Unity.AppUI.UI.ColorField CreateInlineColorField(
            ReactiveProperty<UnityEngine.Color> valueProperty,
            CompositeDisposable disposableContainer,
            float width = 60f
        )
        {
            // This is the ColorField from Unity's App UI package rather than the UI Toolkit editor
            // one, bound with the same change-callback and subscription pattern.
            var colorField = new Unity.AppUI.UI.ColorField
            {
                value = valueProperty.Value
            };
            colorField.style.width = width;
            colorField.style.marginTop = 0;
            colorField.style.marginBottom = 0;
            colorField.AddToClassList("non-draggable-node-ui");

            colorField.RegisterValueChangedCallback(evt =>
            {
                valueProperty.Value = evt.newValue;
            });

            valueProperty.Subscribe(value =>
            {
                colorField.SetValueWithoutNotify(value);
            }).AddTo(disposableContainer);

            return colorField;
        }

        /// <summary>
        /// 小型のボタンをパイプライン端子(PortLabel)の横に配置する用
        /// </summary>
        public static Button CreateInlineButton(string text, Action onClick, float width = 60f)
        {
            // The button is styled to match the inline fields and marked with the same class; it
            // is not bound to a property.
            var btn = new Button(onClick)
            {
                text = text
            };
            btn.style.width = width;
            btn.style.fontSize = 9;
            btn.style.marginTop = 0;
            btn.style.marginBottom = 0;

            btn.style.paddingLeft = 4;
            btn.style.paddingRight = 4;
            btn.style.paddingTop = 2;
            btn.style.paddingBottom = 2;

            btn.style.backgroundColor = new UnityEngine.Color(0.2f, 0.2f, 0.25f);
            btn.AddToClassList("non-draggable-node-ui");

            return btn;
        }

        /// <summary>
        /// 汎用的なラベル付きのインラインFloat入力UIコンポーネントを生成（3D座標用など）
        /// </summary>
        public static VisualElement CreateVector3Field(string label, float initialValue, System.Action<float> onChanged)
        {
            // Only one labeled float input is built here, so callers place three of these for a
            // full vector. It is not bound to a property; onChanged receives each new value, and a
            // null callback is ignored.
            var fieldContainer = new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Row,
                    flexGrow = 1,
                    marginRight = 5
                }
            };

            var lbl = new Label(label);
            // The fixed 15-pixel width fits a short axis label such as a single letter.
            lbl.style.width = 15;
            lbl.style.fontSize = 10;

            var field = new FloatField
            {
                value = initialValue
            };
            field.style.flexGrow = 1;
            field.style.minWidth = 40;
            field.RegisterValueChangedCallback(evt =>
            {
                onChanged?.Invoke(evt.newValue);
            });

            fieldContainer.Add(lbl);
            fieldContainer.Add(field);

            return fieldContainer;
        }
    }
}
