/*
 * Makes an existing connection between two module points undoable. Invoke does not connect
 * anything. It records the output module's data, the output point's index, and the input module's
 * guid and point index. Undo removes the connection. Redo finds both modules again by guid and
 * reconnects the recorded points, so Invoke must run before Redo.
 */
using System.Collections.Generic;
using UnityEngine;
using RendaRo;
using SymeVex.ModularSystem;

namespace SymeVex.Command
{
    
    public class NodeConnectCommand : ICommand
    {

        private UIC3_Manager uic3Manager;
        /// <summary>
        /// Redo replaces this with the connection it creates, so the next Undo removes the new
        /// connection.
        /// </summary>
        private UIC3_Connection uic3Connection;

        private PolymorphicModuleData outModuleData;
        private ConnectInfo outConnectInfo;

        public NodeConnectCommand(UIC3_Connection u3C)
        {
            uic3Connection = u3C;
        }

        public void Invoke()
        {
            // The manager is looked up here instead of being passed in, so Redo depends on Invoke
            // having run first.
            uic3Manager = Object.FindObjectOfType<UIC3_Manager>();

            UIC3_ConnectionPoint_DalsaliaCustom point0 = uic3Connection.point0;
            UIC3_ConnectionPoint_DalsaliaCustom point1 = uic3Connection.point1;

            Module outModule = GetPrentModule(point0.transform);
            Module inModule = GetPrentModule(point1.transform);

            // This is point0's index in outPointList, found by counting the entries before the
            // match. If point0 is the third entry, outNum is 2.
            int outNum = 0;
            foreach (UIC3_ConnectionPoint_DalsaliaCustom uic3Point in outModule.outPointList)
            {
                if (uic3Point == point0)
                {
                    Debug.Log(outModule.moduleData.moduleName + "の" + outNum + "番目のoutPoint");
                    break;
                }
                outNum += 1;
            }

            int inNum = 0;
            foreach (UIC3_ConnectionPoint_DalsaliaCustom uic3Point in inModule.inPointList)
            {
                if (uic3Point == point1)
                {
                    Debug.Log(inModule.moduleData.moduleName + "の" + inNum + "番目のinPoint");
                    break;
                }
                inNum += 1;
            }

            outModuleData = outModule.moduleData;
            outConnectInfo = new ConnectInfo();
            outConnectInfo.OutNum = outNum;
            outConnectInfo.TargetGuid = inModule.GetModuleData().guidStr;
            outConnectInfo.TargetInNum = inNum;
        }

        /// <summary>
        /// Starts at the point's own transform and walks up through its parents until one has a
        /// Module component. Returns null once it passes the root without finding one.
        /// </summary>
        private Module GetPrentModule(Transform pointTransform)
        {
            if(pointTransform == null)
            {
                return null;
            }
            
            Module module = pointTransform.GetComponent<Module>();
            if(module != null)
            {
                return module;
            }
            else
            {
                return GetPrentModule(pointTransform.parent);
            }
        }


        public void Undo()
        {
            Debug.Log("ConnectのUndo");
            if (uic3Connection != null) uic3Connection.Remove();
        }

        public void Redo()
        {
            Module outModule = null;
            // Matches by guid rather than by object reference. A module rebuilt since Invoke is
            // therefore found, as long as it carries the same guid.
            foreach (UIC3_Node uic3Node in uic3Manager.NodesList)
            {
                Module module = uic3Node.GetComponent<Module>();
                if(module.GetModuleData().guidStr == outModuleData.guidStr)
                {
                    outModule = module;
                    break;
                }
            }

            Module inModule = null;
            foreach (UIC3_Node uic3Node in uic3Manager.NodesList)
            {
                Module module = uic3Node.GetComponent<Module>();
                if(module.GetModuleData().guidStr == outConnectInfo.TargetGuid)
                {
                    inModule = module;
                    break;
                }
            }

            // If either module is missing, no connection is made and uic3Connection keeps its
            // earlier value.
            if(outModule != null && inModule != null)
            {
                uic3Connection = outModule.outPointList[outConnectInfo.OutNum].ConnectTo(inModule.inPointList[outConnectInfo.TargetInNum]);
            }
        }
    }
}
