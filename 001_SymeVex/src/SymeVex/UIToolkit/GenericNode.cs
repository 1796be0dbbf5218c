/*
 * A graph node whose ports are generated by reflecting over a NodeBehaviour's instance fields
 * marked with input or output port attributes. The constructor stores the behaviour, then
 * generates ports and sets up events, so the behaviour must be non-null. Each marked field gets a
 * Port and a labelled row, with inputs in the left column and outputs in the right. The port is
 * pushed into the field's IPortWrapper, and for Module behaviours the row is registered as a
 * control endpoint anchor. PlaceCentered moves a behaviour's generated node so its middle lands on
 * a canvas point, waiting for layout when the size is not known yet.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.ModularSystemV2;
using Module = SymeVex.ModularSystemV2.Module;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// NodeBehaviour节点
    /// </summary>
    public class GenericNode : Node
    {
        /// <summary>
        /// Set once in the constructor before port generation, which reads its fields.
        /// </summary>
        protected NodeBehaviour behaviour;

        public NodeBehaviour Behaviour => behaviour;

        /// <summary>
        /// 将节点放置在画布中心点
        /// </summary>
        /// <param name="behaviour">节点行为</param>
        /// <param name="canvasCenter">画布中心点（本地坐标）</param>
        public static void PlaceCentered(NodeBehaviour behaviour, Vector2 canvasCenter)
        {
            Node node = behaviour != null ? behaviour.GeneratedNode : null;
            if (node == null) return;

            // Before the first layout pass the resolved width is NaN or 0, and centering then
            // would be off by half the node's size, so placement is deferred.
            if (!float.IsNaN(node.resolvedStyle.width) && node.resolvedStyle.width > 0)
            {
                PlaceCenteredImmediate(node, behaviour, canvasCenter);
                return;
            }

            // The handler is declared before it is assigned so the lambda can unregister itself;
            // it runs once, on the node's first geometry change.
            EventCallback<GeometryChangedEvent> cb = null;
            cb = evt =>
            {
                node.UnregisterCallback(cb);
                PlaceCenteredImmediate(node, behaviour, canvasCenter);
            };
            node.RegisterCallback(cb);
        }

        private static void PlaceCenteredImmediate(Node node, NodeBehaviour behaviour, Vector2 canvasCenter)
        {
            float width = node.resolvedStyle.width;
            float height = node.resolvedStyle.height;
            // With a canvas centre at (400, 300) and a 200 by 100 node, the top-left goes to (300,
            // 250).
            var position = new Vector2(canvasCenter.x - width / 2f, canvasCenter.y - height / 2f);
            node.SetPosition(position);

            // Only Module behaviours with module data get the position written back, with z fixed
            // to 0.
            var module = behaviour as Module;
            if (module != null && module.moduleData != null)
            {
                module.moduleData.position = new Vector3(position.x, position.y, 0f);
            }
        }

        public GenericNode(NodeBehaviour behaviour)
        {
            this.behaviour = behaviour;
            AutoGeneratePorts();
            SetupEvent();
        }

        protected override void AutoGeneratePorts()
        {
            // Instance fields, public and non-public, are collected; private fields declared on
            // base classes are not returned by this lookup.
            var fields = behaviour.GetType().GetFields(
                System.Reflection.BindingFlags.NonPublic | 
                System.Reflection.BindingFlags.Public | 
                System.Reflection.BindingFlags.Instance).OrderBy(field => {
                    var inputAttr = field.GetCustomAttribute<InputPortAttribute>();
                    if (inputAttr != null) return inputAttr.Order;
                    var outputAttr = field.GetCustomAttribute<OutputPortAttribute>();
                    if (outputAttr != null) return outputAttr.Order;
                    return 0; // 默认顺序为0
                });

            foreach (var field in fields)
            {
                var inputAttr = field.GetCustomAttribute<InputPortAttribute>();
                if (inputAttr != null)
                {
                    CreateInputPort(field, inputAttr);
                }

                var outputAttr = field.GetCustomAttribute<OutputPortAttribute>();
                if (outputAttr != null)
                {
                    CreateOutputPort(field, outputAttr);
                }
            }
        }

        private void CreateInputPort(System.Reflection.FieldInfo field, InputPortAttribute attr)
        {
            // 创建端口
            var port = new Port(PortDirection.Input, null, null, attr.PortID, Array.Empty<string>());
            // Stays null when the field has no FormerPortID attribute.
            port.FormerPortIDs = CollectFormerPortIDs(field);

            // 创建水平布局：端口 + 标签
            var portContainer = new VisualElement();
            portContainer.style.flexDirection = FlexDirection.Row;
            portContainer.style.alignItems = Align.Center;
            portContainer.style.marginTop = 4;
            portContainer.style.marginBottom = 4;
            portContainer.style.overflow = Overflow.Visible; // 允许 Knob 等控件超出边界
            portContainer.Add(port);

            // 创建标签（在右侧）
            var label = new Label(attr.Label ?? field.Name);
            label.style.marginLeft = 4;
            label.style.fontSize = 12;
            label.style.color = new Color(0.8f, 0.8f, 0.8f);
            portContainer.Add(label);

            // 将 Port 注入字段，成功时注册控制端点锚点
            if (InjectPortToField(field, port) != null)
            {
                var module = behaviour as Module;
                if (module != null)
                {
                    // The anchor id falls back to the field name when PortID is null or empty.
                    string anchorId = !string.IsNullOrEmpty(attr.PortID) ? attr.PortID : field.Name;
                    ControlEndpointAnchors.Register(module, anchorId, portContainer);
                }
            }

            // 将端点容器附加到 Port 并添加到节点
            port.AttachInlineField(portContainer);
            leftColumn.Add(portContainer);
        }

        private void CreateOutputPort(System.Reflection.FieldInfo field, OutputPortAttribute attr)
        {
            // 创建端口
            var port = new Port(PortDirection.Output, null, null, attr.PortID, Array.Empty<string>());
            port.FormerPortIDs = CollectFormerPortIDs(field);

            // 创建水平布局：标签 + 端口
            var portContainer = new VisualElement();
            // RowReverse puts the first-added port at the right edge, with the label to its left.
            portContainer.style.flexDirection = FlexDirection.RowReverse;
            portContainer.style.alignItems = Align.Center;
            portContainer.style.marginTop = 4;
            portContainer.style.marginBottom = 4;
            portContainer.Add(port);

            // 创建标签（在左侧）
            var label = new Label(attr.Label ?? field.Name);
            label.style.marginRight = 4;
            label.style.fontSize = 12;
            label.style.color = new Color(0.8f, 0.8f, 0.8f);
            portContainer.Add(label);
            rightColumn.Add(portContainer);

            // 将 Port 注入字段，成功时注册控制端点锚点
            if (InjectPortToField(field, port) != null)
            {
                var module = behaviour as Module;
                if (module != null)
                {
                    // Same fallback as for inputs: an empty PortID registers the row under the
                    // field name.
                    string anchorId = !string.IsNullOrEmpty(attr.PortID) ? attr.PortID : field.Name;
                    ControlEndpointAnchors.Register(module, anchorId, portContainer);
                }
            }
        }

        private static string[] CollectFormerPortIDs(System.Reflection.FieldInfo field)
        {
            var attrs = field.GetCustomAttributes<FormerPortIDAttribute>().ToArray();
            if (attrs.Length == 0) return null;
            // Each FormerPortID attribute contributes its OldId; an empty array is never returned.
            return attrs.Select(a => a.OldId).ToArray();
        }

        /// <summary>
        /// 向对应字段注入 Port（字段实现 IPortWrapper 则取该值并赋值 Wrapper，否则按类型创建并 SetValue）。
        /// 返回写入的 wrapper，不是 IPortWrapper 时返回 null。
        /// </summary>
        private IPortWrapper InjectPortToField(System.Reflection.FieldInfo field, Port port)
        {
            // An existing wrapper instance is reused and linked both ways, with the wrapper
            // knowing its port and the port knowing its wrapper.
            var value = field.GetValue(behaviour) as IPortWrapper;
            if (value != null)
            {
                value.Port = port;
                port.Wrapper = value;
                return value;
            }
            if (typeof(IPortWrapper).IsAssignableFrom(field.FieldType))
            {
                // A wrapper-typed field holding null gets a new instance through the type's
                // parameterless constructor, which is then stored into the field.
                var newVal = Activator.CreateInstance(field.FieldType) as IPortWrapper;
                if (newVal != null)
                {
                    newVal.Port = port;
                    field.SetValue(behaviour, newVal);
                    return newVal;
                }
            }
            // The caller then skips anchor registration, but the port and its row are still added
            // to the node.
            Debug.LogWarning($"Field {field.Name} is not IPortWrapper");
            return null;
        }

    }
}
