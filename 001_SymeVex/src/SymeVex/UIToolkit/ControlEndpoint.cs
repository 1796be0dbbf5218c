using System;
using System.Collections.Generic;
using UniRx;
using UnityEngine;

namespace SymeVex.UIToolkit
{
    public enum ControlKind
    {
        Float,
        Int,
        Bool,
        Trigger,
        Color,
        Options,
        Text,
        Texture
    }

    /// <summary>A module that lists controls panels, widgets, MIDI and search can bind to.</summary>
    public interface IControlEndpointProvider
    {
        string EndpointOwnerId { get; }
        IEnumerable<ControlEndpoint> GetControlEndpoints();
    }

    /// <summary>One named control of a node, read and written through the accessors it was built with.</summary>
    public abstract class ControlEndpoint
    {
        public string Id { get; }
        public string DisplayName { get; }
        public int Order { get; }
        /// <summary>False for controls that are driven by the node itself and not offered to the user.</summary>
        public bool ShowInUI { get; }
        public abstract ControlKind Kind { get; }

        protected ControlEndpoint(string id, string displayName, bool showInUI, int order)
        {
            Id = id;
            DisplayName = displayName ?? id;
            ShowInUI = showInUI;
            Order = order;
        }
    }

    /// <summary>Shared getter/setter/change-stream plumbing of the typed endpoints.</summary>
    public abstract class ValueEndpoint<T> : ControlEndpoint
    {
        private readonly Func<T> get;
        private readonly Action<T> set;
        private readonly IObservable<T> changes;

        protected ValueEndpoint(string id, string displayName, Func<T> get, Action<T> set, IObservable<T> changes, bool showInUI, int order)
            : base(id, displayName, showInUI, order)
        {
            this.get = get;
            this.set = set;
            this.changes = changes;
        }

        /// <summary>Writes are dropped when the endpoint was built without a setter.</summary>
        public T Value
        {
            get => get != null ? get() : default;
            set => set?.Invoke(value);
        }

        public IObservable<T> Observe() => changes ?? Observable.Empty<T>();
    }

    /// <summary>A number endpoint; Min and Max bound it only when Max is above Min.</summary>
    public abstract class RangedEndpoint<T> : ValueEndpoint<T>
    {
        public T Min { get; }
        public T Max { get; }
        public bool HasRange => Comparer<T>.Default.Compare(Max, Min) > 0;

        protected RangedEndpoint(string id, string displayName, Func<T> get, Action<T> set, IObservable<T> changes, bool showInUI, int order, T min, T max)
            : base(id, displayName, get, set, changes, showInUI, order)
        {
            Min = min;
            Max = max;
        }
    }

    public class FloatEndpoint : RangedEndpoint<float>
    {
        public override ControlKind Kind => ControlKind.Float;

        public FloatEndpoint(string id, string displayName, Func<float> get, Action<float> set, IObservable<float> changes,
            bool showInUI = true, int order = 0, float min = 0f, float max = 0f)
            : base(id, displayName, get, set, changes, showInUI, order, min, max) { }
    }

    public class IntEndpoint : RangedEndpoint<int>
    {
        public override ControlKind Kind => ControlKind.Int;

        public IntEndpoint(string id, string displayName, Func<int> get, Action<int> set, IObservable<int> changes,
            bool showInUI = true, int order = 0, int min = 0, int max = 0)
            : base(id, displayName, get, set, changes, showInUI, order, min, max) { }
    }

    public class BoolEndpoint : ValueEndpoint<bool>
    {
        public override ControlKind Kind => ControlKind.Bool;

        public BoolEndpoint(string id, string displayName, Func<bool> get, Action<bool> set, IObservable<bool> changes,
            bool showInUI = true, int order = 0)
            : base(id, displayName, get, set, changes, showInUI, order) { }
    }

    public class ColorEndpoint : ValueEndpoint<Color>
    {
        public override ControlKind Kind => ControlKind.Color;

        public ColorEndpoint(string id, string displayName, Func<Color> get, Action<Color> set, IObservable<Color> changes,
            bool showInUI = true, int order = 0)
            : base(id, displayName, get, set, changes, showInUI, order) { }
    }

    public class TriggerEndpoint : ControlEndpoint
    {
        private readonly Action fire;
        private readonly IObservable<Unit> fired;
        public override ControlKind Kind => ControlKind.Trigger;

        public TriggerEndpoint(string id, string displayName, Action fire, IObservable<Unit> fired, bool showInUI = true, int order = 0)
            : base(id, displayName, showInUI, order)
        {
            this.fire = fire;
            this.fired = fired;
        }

        public void Fire() => fire?.Invoke();

        public IObservable<Unit> Observe() => fired ?? Observable.Empty<Unit>();
    }

    public class TextEndpoint : ValueEndpoint<string>
    {
        private readonly Action<string> push;
        /// <summary>True for text the node only reports (an output); widgets then only show it.</summary>
        public bool IsReadOnly { get; }
        public override ControlKind Kind => ControlKind.Text;

        public TextEndpoint(string id, string displayName, ReactiveProperty<string> property, int order = 0)
            : this(id, displayName, () => property.Value, v => property.Value = v, property, false, order, property.SetValueAndForceNotify) { }

        public TextEndpoint(string id, string displayName, Func<string> get, Action<string> set, IObservable<string> changes,
            bool isReadOnly = false, int order = 0, Action<string> push = null, bool showInUI = true)
            : base(id, displayName, get, isReadOnly ? null : set, changes, showInUI, order)
        {
            IsReadOnly = isReadOnly;
            this.push = isReadOnly ? null : push ?? set;
        }

        /// <summary>Sets the text and notifies even when it is unchanged, e.g. the same file dropped again.</summary>
        public void Push(string value) => push?.Invoke(value);
    }

    public class ControlOption
    {
        public string Value { get; }
        public string Label { get; }

        public ControlOption(string value, string label)
        {
            Value = value;
            Label = label ?? value;
        }
    }

    /// <summary>A choice among options; Value is the key of the chosen ControlOption.</summary>
    public class OptionsEndpoint : ValueEndpoint<string>
    {
        private readonly Func<List<ControlOption>> options;
        public override ControlKind Kind => ControlKind.Options;

        public OptionsEndpoint(string id, string displayName, Func<string> get, Action<string> set, IObservable<string> changes,
            Func<List<ControlOption>> options, int parameterIndex = 0, bool showInUI = true)
            : base(id, displayName, get, set, changes, showInUI, parameterIndex)
        {
            this.options = options;
        }

        /// <summary>Asked each time, since lists such as devices or layers change while running.</summary>
        public IReadOnlyList<ControlOption> GetOptions() => options?.Invoke() ?? new List<ControlOption>();
    }

    /// <summary>A texture a node shows, read each time (render textures change in place).</summary>
    public class TextureEndpoint : ControlEndpoint
    {
        private readonly Func<Texture> get;
        public override ControlKind Kind => ControlKind.Texture;
        public Texture Value => get?.Invoke();

        public TextureEndpoint(string id, string displayName, Func<Texture> get, bool showInUI = true, int order = 0)
            : base(id, displayName, showInUI, order)
        {
            this.get = get;
        }
    }
}
