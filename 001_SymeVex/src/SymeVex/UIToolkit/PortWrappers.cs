/*
 * Wrapper pairs bind a Port to one payload type each: camera data, Material and Mesh. Assigning
 * the Port property sets direction and DataType. Input wrappers also register themselves as the
 * port's wrapper, limit the port to one connection and subscribe to it. Input wrappers cache the
 * latest value from OnValueChanged in a ReactiveProperty and reset it when the active (unmuted)
 * connection count drops to zero; Dispose ends those subscriptions. Output wrappers write values
 * into the port's Value with forced notification, so equal values are sent again.
 */
using System;
using UniRx;
using UnityEngine.UIElements;
using SymeVex.Render3D;
using UnityEngine;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// 3D カメラ データを受け取る Input ポートラッパー
    /// Value が ReactiveProperty なので、ポートの接続状態と独立して値を保持する
    /// </summary>
    public class CameraDataInput : IPortWrapper, System.IDisposable
    {
        /// <summary>
        /// No inline editor is offered, so AttachInlineField on this port returns null.
        /// </summary>
        public bool HasInlineField => false;
        public VisualElement CreateInlineField() => null;

        private Port port;
        /// <summary>
        /// Assigning null stores null, and Initialize returns at once. Registering as Wrapper lets
        /// the port's TryCast and inline-field checks reach this object. MaxConnections 1 makes
        /// CanAcceptMoreConnections false once one connection exists.
        /// </summary>
        public Port Port
        {
            get => port;
            set
            {
                port = value;
                if (port != null)
                {
                    port.Direction = PortDirection.Input;
                    port.DataType = typeof(CameraData);
                    port.Wrapper = this;
                    port.MaxConnections = 1; // カメラは 1 接続のみ
                }
                Initialize();
            }
        }

        private CompositeDisposable disposables = new CompositeDisposable();
        /// <summary>
        /// Starts at CameraData.Default, so readers get a default before anything connects.
        /// </summary>
        private readonly ReactiveProperty<CameraData> cachedValue = new ReactiveProperty<CameraData>(CameraData.Default);

        /// <summary>新しいカメラデータが接続された時の通知</summary>
        public IObservable<CameraData> OnCameraChanged => cachedValue;

        /// <summary>現在のキャッシュされたカメラデータ (常に有効な値を持つ)</summary>
        public CameraData Value => cachedValue.Value;

        /// <summary>
        /// ポートを購読し、値の流入を開始する
        /// </summary>
        private void Initialize()
        {
            // Both subscriptions go into disposables. Pairwise compares each connection count with
            // the previous one, and ReactiveProperty emits only changes. The reset therefore fires
            // on a drop such as 1→0 or 2→0, including muting the only connection, but not on 2→1.
            if (Port == null) return;

            // 1. ポートからの値を購読して更新する
            Port.OnValueChanged
                .Subscribe(obj =>
                {
                    // Subscribing to the merged stream delivers the port's current Value at once.
                    // Values that are not CameraData, such as a Unit from FireEvent, are ignored,
                    // and so is invalid data, so the cache keeps the last valid camera.
                    if (obj is CameraData cameraData)
                    {
                        // 有効なカメラデータのみキャッシュ
                        if (cameraData.IsValid)
                        {
                            cachedValue.SetValueAndForceNotify(cameraData);
                        }
                    }
                })
                .AddTo(disposables);

            // 2. ポートのActiveConnectionCountを監視し、接続が外れたら Default に戻る
            // (ミュートされた接続は数えない)
            Port.ActiveConnectionCount
                .Pairwise()
                .Where(pair => pair.Previous > 0 && pair.Current == 0)
                .Subscribe(_ =>
                {
                    // 接続がゼロになったときにキャッシュを Default にリセット
                    cachedValue.SetValueAndForceNotify(CameraData.Default);
                })
                .AddTo(disposables);
        }

        /// <summary>
        /// Ends both port subscriptions; the cache keeps its last value.
        /// </summary>
        public void Dispose()
        {
            disposables?.Dispose();
        }
    }

    /// <summary>
    /// 3D カメラ データを出力する Output ポートラッパー
    /// </summary>
    public class CameraDataOutput : IPortWrapper
    {
        public bool HasInlineField => false;
        public VisualElement CreateInlineField() => null;

        private Port port;
        /// <summary>
        /// Sets only direction and type; unlike the input wrappers, it does not register itself as
        /// Wrapper or limit connections.
        /// </summary>
        public Port Port
        {
            get => port;
            set
            {
                port = value;
                if (port != null)
                {
                    port.Direction = PortDirection.Output;
                    port.DataType = typeof(CameraData);
                }
            }
        }

        /// <summary>
        /// カメラデータを接続先に送信する
        /// </summary>
        public void OnNext(CameraData value)
        {
            // Forced notification sends an equal value again. With no port assigned, the call does
            // nothing.
            Port?.Value.SetValueAndForceNotify(value);
        }
    }

    /// <summary>
    /// Material を受け取る Input ポートラッパー
    /// Value が ReactiveProperty なので、ポートの接続状態と独立して値を保持する
    /// </summary>
    public class MaterialInput : IPortWrapper, System.IDisposable
    {
        public bool HasInlineField => false;
        public VisualElement CreateInlineField() => null;

        private Port port;
        /// <summary>
        /// Same setup as the camera input, with Material as the data type.
        /// </summary>
        public Port Port
        {
            get => port;
            set
            {
                port = value;
                if (port != null)
                {
                    port.Direction = PortDirection.Input;
                    port.DataType = typeof(Material);
                    port.Wrapper = this;
                    port.MaxConnections = 1; // マテリアルは 1 接続のみ
                }
                Initialize();
            }
        }

        private CompositeDisposable disposables = new CompositeDisposable();
        /// <summary>
        /// Starts null, because materials have no default value.
        /// </summary>
        private readonly ReactiveProperty<Material> cachedValue = new ReactiveProperty<Material>();

        /// <summary>新しいマテリアルが接続された時の通知</summary>
        public IObservable<Material> OnMaterialChanged => cachedValue;

        /// <summary>現在のキャッシュされたマテリアル</summary>
        public Material Value => cachedValue.Value;

        /// <summary>
        /// ポートを購読し、値の流入を開始する
        /// </summary>
        private void Initialize()
        {
            if (Port == null) return;

            // 1. ポートからの値を購読して更新する
            Port.OnValueChanged
                .Subscribe(obj =>
                {
                    // Any value that is not a Material clears the cache to null. This includes a
                    // Unit from FireEvent and the port's initial null Value delivered on
                    // subscribe.
                    Material material = obj as Material;
                    cachedValue.SetValueAndForceNotify(material);
                })
                .AddTo(disposables);

            // 2. ポートのActiveConnectionCountを監視し、接続が外れたら null に戻る
            // (ミュートされた接続は数えない)
            Port.ActiveConnectionCount
                .Pairwise()
                .Where(pair => pair.Previous > 0 && pair.Current == 0)
                .Subscribe(_ =>
                {
                    // Clears the cache when the last active connection goes away, for example when
                    // the count goes from 1 to 0.
                    cachedValue.SetValueAndForceNotify(null);
                })
                .AddTo(disposables);
        }

        public void Dispose()
        {
            disposables?.Dispose();
        }
    }

    /// <summary>
    /// Material を出力する Output ポートラッパー
    /// </summary>
    public class MaterialOutput : IPortWrapper
    {
        public bool HasInlineField => false;
        public VisualElement CreateInlineField() => null;

        private Port port;
        public Port Port
        {
            get => port;
            set
            {
                port = value;
                if (port != null)
                {
                    port.Direction = PortDirection.Output;
                    port.DataType = typeof(Material);
                }
            }
        }

        /// <summary>
        /// マテリアルを接続先に送信する
        /// </summary>
        public void OnNext(Material value)
        {
            // Forced send, so consumers get the material even if it equals the previous one.
            Port?.Value.SetValueAndForceNotify(value);
        }
    }

    /// <summary>
    /// Mesh を受け取る Input ポートラッパー
    /// Value が ReactiveProperty なので、ポートの接続状態と独立して値を保持する
    /// </summary>
    public class MeshInput : IPortWrapper, System.IDisposable
    {
        public bool HasInlineField => false;
        public VisualElement CreateInlineField() => null;

        private Port port;
        /// <summary>
        /// Same setup as the other inputs, with Mesh as the data type and a limit of one
        /// connection.
        /// </summary>
        public Port Port
        {
            get => port;
            set
            {
                port = value;
                if (port != null)
                {
                    port.Direction = PortDirection.Input;
                    port.DataType = typeof(Mesh);
                    port.Wrapper = this;
                    port.MaxConnections = 1; // メッシュは 1 接続のみ
                }
                Initialize();
            }
        }

        private CompositeDisposable disposables = new CompositeDisposable();
        private readonly ReactiveProperty<Mesh> cachedValue = new ReactiveProperty<Mesh>();

        /// <summary>新しいメッシュが接続された時の通知</summary>
        public IObservable<Mesh> OnMeshChanged => cachedValue;

        /// <summary>現在のキャッシュされたメッシュ</summary>
        public Mesh Value => cachedValue.Value;

        /// <summary>
        /// ポートを購読し、値の流入を開始する
        /// </summary>
        private void Initialize()
        {
            if (Port == null) return;

            // 1. ポートからの値を購読して更新する
            Port.OnValueChanged
                .Subscribe(obj =>
                {
                    // As with materials, a value that is not a Mesh becomes null instead of being
                    // ignored.
                    cachedValue.SetValueAndForceNotify(obj as Mesh);
                })
                .AddTo(disposables);

            // 2. ポートのActiveConnectionCountを監視し、接続が外れたら null に戻る
            // (ミュートされた接続は数えない)
            Port.ActiveConnectionCount
                .Pairwise()
                .Where(pair => pair.Previous > 0 && pair.Current == 0)
                .Subscribe(_ =>
                {
                    // Clears the cache when the active connection count drops to zero.
                    cachedValue.SetValueAndForceNotify(null);
                })
                .AddTo(disposables);
        }

        public void Dispose()
        {
            disposables?.Dispose();
        }
    }

    /// <summary>
    /// Mesh を出力する Output ポートラッパー
    /// </summary>
    public class MeshOutput : IPortWrapper
    {
        public bool HasInlineField => false;
        public VisualElement CreateInlineField() => null;

        private Port port;
        public Port Port
        {
            get => port;
            set
            {
                port = value;
                if (port != null)
                {
                    port.Direction = PortDirection.Output;
                    port.DataType = typeof(Mesh);
                }
            }
        }

        /// <summary>
        /// メッシュを接続先に送信する
        /// </summary>
        public void OnNext(Mesh value)
        {
            // Forced send of the mesh; does nothing while no port is assigned.
            Port?.Value.SetValueAndForceNotify(value);
        }
    }
}
