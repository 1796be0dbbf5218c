/*
 * Accepts any value type that matches the port's declared DataType and passes values through
 * unchanged. It never sets the port direction.
 */
using System;
using UnityEngine.UIElements;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// どんな型でも接続できる、汎用的な受け口のWrapper
    /// </summary>
    public class PassthroughWrapper : IPortWrapper, ITypeConverter
    {
        Port port;

        public Port Port
        {
            get => port;
            set
            {
                port = value;
                if (port != null)
                {
                    port.Wrapper = this;
                    // DataTypeが設定されていない場合はobject(ワイルドカード)とする
                    if (port.DataType == null)
                    {
                        // Fills in DataType only when it is unset, so a type chosen earlier by the
                        // caller is kept.
                        port.DataType = typeof(object);
                    }
                }
            }
        }

        public bool HasInlineField => false;

        public VisualElement CreateInlineField() => null;

        public bool CanConvertFrom(Type sourceType)
        {
            var destType = port?.DataType;
            // With no port, or with an object port, every source type is accepted, a null type
            // included.
            if (destType == null || destType == typeof(object)) return true; // objectは何でも受け取る

            // 型が一致すればOK
            if (sourceType == null) return false;
            // Also accepts subclasses. For example, a Texture port accepts a RenderTexture source.
            return destType.IsAssignableFrom(sourceType) || sourceType == destType;
        }

        public object Convert(object value)
        {
            // No conversion happens; CanConvertFrom is the only check.
            return value;
        }
    }
}
