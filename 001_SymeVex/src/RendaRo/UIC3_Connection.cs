using RendaRo.LineRenderer;
using UnityEngine;

namespace RendaRo
{
    /// <summary>
    /// A wire between two connection points. point0 is the end that made the link (the output
    /// side for node modules) and point1 the other; the connection sits in both points'
    /// connectionsList and in the manager's ConnectionsList until Remove.
    /// </summary>
    public class UIC3_Connection : I_UIC3_Selectable
    {
        public enum LineTypeEnum { SPLine, Z_Shape, Soft_Z_Shape, Line }

        public UIC3_ConnectionPoint_DalsaliaCustom point0;
        public UIC3_ConnectionPoint_DalsaliaCustom point1;
        public UIC3_Line line;
        public LineTypeEnum lineType;

        private readonly UIC3_Manager uicManager;
        private readonly UIC3_LineRenderer lineRenderer;

        public UIC3_Connection(UIC3_Manager manager, UIC3_ConnectionPoint_DalsaliaCustom p0, UIC3_ConnectionPoint_DalsaliaCustom p1, LineTypeEnum type)
        {
            uicManager = manager;
            point0 = p0;
            point1 = p1;
            lineType = type;

            line = new UIC3_Line
            {
                width = manager.globalLineWidth,
                color = manager.globalLineDefaultColor,
                defaultColor = manager.globalLineDefaultColor
            };
            line.SetCap(UIC3_Line.CapIDEnum.Start, manager.globalCapStartType, manager.globalCapStartSize, manager.globalCapStartColor, manager.globalCapStartAngleOffset);
            line.SetCap(UIC3_Line.CapIDEnum.End, manager.globalCapEndType, manager.globalCapEndSize, manager.globalCapEndColor, manager.globalCapEndAngleOffset);

            // The wire stays with the renderer in use now (the current node project's), even
            // after another project becomes current.
            lineRenderer = manager.uiLineRenderer;
            if (lineRenderer) lineRenderer.AddLine(line);
            UpdateLine();
        }

        public string ID => point0.ID + " -> " + point1.ID;

        public Color ObjectColor
        {
            get => line.color;
            set => line.color = value;
        }

        public int Priority => 0;

        public bool IsSelect { get; set; }

        /// <summary>
        /// Redraws the wire between the points' current positions, through their control points.
        /// </summary>
        public void UpdateLine()
        {
            line.SetPoints(UIC3_LineUtils.GetLinePoints(lineType,
                UIC3_Utility.ToLineSpace(point0.transform.position, uicManager),
                UIC3_Utility.ToLineSpace(ControlPosition(point0), uicManager),
                UIC3_Utility.ToLineSpace(ControlPosition(point1), uicManager),
                UIC3_Utility.ToLineSpace(point1.transform.position, uicManager)));
        }

        static Vector3 ControlPosition(UIC3_ConnectionPoint_DalsaliaCustom point)
        {
            return point.spLineControlPointTranform ? point.spLineControlPointTranform.position : point.transform.position;
        }

        /// <summary>
        /// Unlinks both points (their RemoveObservable fires), drops the wire and refreshes the
        /// points' icons. Removing twice does nothing more.
        /// </summary>
        public void Remove()
        {
            point0.connectionsList.Remove(this);
            point1.connectionsList.Remove(this);
            uicManager.ConnectionsList.Remove(this);
            uicManager.selectedUIObjectsList.Remove(this);
            if (lineRenderer) lineRenderer.RemoveLine(line);

            // A point that is being destroyed with its node needs no new icon.
            if (point0) point0.UpdateIcon();
            if (point1) point1.UpdateIcon();
        }
    }
}
