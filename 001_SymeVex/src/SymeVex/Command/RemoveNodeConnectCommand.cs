/*
 * Deletes a connection between two module points in an undoable way. Invoke records the output
 * module's data, the output point's index, and the input module's guid and point index, then
 * removes the connection. Undo finds both modules by guid and reconnects those points. Redo
 * removes the connection that Undo last made.
 */
using System.Collections.Generic;
using UnityEngine;
using RendaRo;
using SymeVex.ModularSystem;

namespace SymeVex.Command
{
    public class RemoveNodeConnectCommand : ICommand
    {

        private UIC3_Manager uic3Manager;
        private UIC3_Connection uic3Connection;

        private PolymorphicModuleData outModuleData;
        private ConnectInfo outConnectInfo;

        public RemoveNodeConnectCommand(UIC3_Manager uic3M, UIC3_Connection u3C)
        {
            uic3Manager = uic3M;
            uic3Connection = u3C;
        }

        public void Invoke()
        {
            UIC3_ConnectionPoint_DalsaliaCustom point0 = uic3Connection.point0;
            UIC3_ConnectionPoint_DalsaliaCustom point1 = uic3Connection.point1;

            Module outModule = GetPrentModule(point0.transform);
            Module inModule = GetPrentModule(point1.transform);

            // Counts the entries before point0 in outPointList. With point0 second in the list,
            // outNum is 1.
            int outNum = 0;
            foreach (UIC3_ConnectionPoint_DalsaliaCustom uic3Point in outModule.outPointList)
            {
                if (uic3Point == point0)
                {
                    break;
                }
                outNum += 1;
            }

            int inNum = 0;
            foreach (UIC3_ConnectionPoint_DalsaliaCustom uic3Point in inModule.inPointList)
            {
                if (uic3Point == point1)
                {
                    break;
                }
                inNum += 1;
            }

            outModuleData = outModule.moduleData;
            outConnectInfo = new ConnectInfo();
            outConnectInfo.OutNum = outNum;
            outConnectInfo.TargetGuid = inModule.GetModuleData().guidStr;
            outConnectInfo.TargetInNum = inNum;


            // Removal comes last, after both indices and the target guid have been stored for
            // Undo.
            uic3Connection.Remove();

        }

        /// <summary>
        /// Checks the given transform first, then each parent in turn. Returns the first Module
        /// found, or null once it passes the root.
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
            Debug.Log("REmoveのUndo");
            Module outModule = null;
            // Modules are looked up by guid rather than by reference. A module rebuilt by another
            // command's Undo is found when its guid matches.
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

            // Nothing is reconnected if either module is missing. The new connection replaces
            // uic3Connection so that Redo removes it.
            if(outModule != null && inModule != null)
            {
                uic3Connection = outModule.outPointList[outConnectInfo.OutNum].ConnectTo(inModule.inPointList[outConnectInfo.TargetInNum]);
            }

        }

        public void Redo()
        {
            // Removes the connection stored in uic3Connection, and skips the call when that
            // reference is null.
            if (uic3Connection != null) uic3Connection.Remove();
        }
    }
}
