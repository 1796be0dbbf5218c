/*
 * Places new nodes at the mouse in two steps. Pressing Tab records the mouse as a world point and
 * opens the floating node list there. A later call to CreateModule or CreateFxShaderModule
 * instantiates the prefab under the current node project, registers it with the UIC3_Manager and
 * moves it to the recorded point. It then initialises the Module and minimises the list again.
 * lastMouseWorldPos is the state shared between the two steps.
 */
using JetBrains.Annotations;
using RendaRo;
using SymeVex.FloatingWindow;
using SymeVex.ModularSystem;
using UnityEngine;
using UnityEngine.EventSystems;

namespace SymeVex.ModularSystem
{
public class ModuleFactory : MonoBehaviour
{
	[SerializeField] private UIC3_Manager _uicManager;

	[SerializeField] private NodeProjectsManager nodeProjectsManager;

	private Vector3 position;
	[SerializeField] private Vector3 lastMouseWorldPos;

	[SerializeField] private FloatingWindow.FloatingWindow floatingWindow;

	#region Prefab

	[Header("FxShaderPrefab")]
	[SerializeField] private GameObject fxShaderPrefab;

	#endregion
	public Vector3 LastMouseWorldPos => lastMouseWorldPos;

	public GameObject CreateModule(GameObject modulePrefab, PolymorphicModuleData moduleData, [CanBeNull] string rawJson, string id)
	{
		GameObject node = Instantiate(modulePrefab, Vector3.zero, new Quaternion(0f, 0f, 0f, 0f), nodeProjectsManager.CurrentNodeProject.transform);
		_uicManager.AddNode(node.GetComponent<UIC3_Node>());

		// As the last sibling it is drawn over the other nodes in the same project.
		node.transform.SetAsLastSibling();

		// World position is set after parenting, so the node lands at the recorded point whatever
		// the parent's offset.
		node.transform.position = lastMouseWorldPos;
		node.name = modulePrefab.name;

		node.GetComponent<Module>().Init(moduleData,rawJson,id);

		MinimizeListWindow();

		return node;
	}

	public GameObject CreateFxShaderModule(Shader targetShader, PolymorphicModuleData moduleData, [CanBeNull] string rawJson, string id)
	{
		GameObject node =
			Instantiate(fxShaderPrefab, Vector3.zero, new Quaternion(0f, 0f, 0f, 0f), nodeProjectsManager.CurrentNodeProject.transform);
		_uicManager.AddNode(node.GetComponent<UIC3_Node>());

		node.transform.SetAsLastSibling();

		node.transform.position = lastMouseWorldPos;
		node.name = targetShader.name;
		
		// The shader is handed over before the shared Module.Init runs.
		node.GetComponent<FxShaderModuleManagerAbstract>().InitFxShaderModule(targetShader);

		node.GetComponent<Module>().Init(moduleData,rawJson,id);

		MinimizeListWindow();

		return node;
	}
	

	private void Update()
	{
		if (Input.GetKeyDown(KeyCode.Tab))
		{
			CreateModuleAtMousePos();
		}
	}

	public void CreateModuleAtMousePos()
	{
		position = Input.mousePosition;
		// ScreenToWorldPoint treats z as the distance from the camera, so the point lies 10 units
		// in front of it.
		position.z = 10.0f;

		lastMouseWorldPos = Camera.main.ScreenToWorldPoint(position);

		OpenNodeListWindowAtMousePos(lastMouseWorldPos);
	}

	void OpenNodeListWindowAtMousePos(Vector3 pos)
	{
		floatingWindow.UnMinimize(pos);
	}

	public void MinimizeListWindow()
	{
		floatingWindow.Minimize();
	}
}
}
