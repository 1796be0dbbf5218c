// Stand-in for Unity UI Toolkit (UnityEngine.UIElements): the enums of styles, events and controls.
namespace UnityEngine.UIElements
{
    public enum DisplayStyle { Flex, None }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Position { Relative, Absolute }
    public enum Overflow { Visible, Hidden }
    public enum PickingMode { Position, Ignore }
    public enum WhiteSpace { Normal, NoWrap, Pre, PreWrap }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround, SpaceEvenly }
    public enum Wrap { NoWrap, Wrap, WrapReverse }
    public enum Visibility { Visible, Hidden }
    public enum TextOverflow { Clip, Ellipsis }
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }
    public enum AngleUnit { Degree, Gradian, Radian, Turn }
    public enum SelectionType { None, Single, Multiple }
    public enum TrickleDown { NoTrickleDown = 0, TrickleDown = 1 }
    public enum PropagationPhase { None = 0, TrickleDown = 1, AtTarget = 2, DefaultActionAtTarget = 5, BubbleUp = 3, DefaultAction = 4 }
    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }
    public enum CollectionVirtualizationMethod { FixedHeight, DynamicHeight }
    public enum SliderDirection { Horizontal, Vertical }
    public enum PanelScaleMode { ConstantPixelSize, ConstantPhysicalSize, ScaleWithScreenSize }
    public enum MouseButton { LeftMouse = 0, RightMouse = 1, MiddleMouse = 2 }
    public enum LineCap { Butt, Round }
    public enum LineJoin { Miter, Bevel, Round }
    public enum ArcDirection { Clockwise, CounterClockwise }
    public enum BackgroundSizeType { Length, Cover, Contain }
    public enum BackgroundPositionKeyword { Center, Top, Bottom, Left, Right }
    public enum Repeat { NoRepeat, Space, Round, Repeat }

    public static class PointerType
    {
        public static readonly string mouse = "mouse";
        public static readonly string touch = "touch";
        public static readonly string pen = "pen";
        public static readonly string unknown = "";
    }

    public static class PointerId
    {
        public static readonly int maxPointers = 32;
        public static readonly int invalidPointerId = -1;
        public static readonly int mousePointerId = 0;
        public static readonly int touchPointerIdBase = 1;
        public static readonly int touchPointerCount = 20;
        public static readonly int penPointerIdBase = 21;
        public static readonly int penPointerCount = 2;
    }
}
