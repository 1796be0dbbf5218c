/*
 * Implements ITestInterface by logging a fixed text followed by the given number.
 */
using UnityEngine;

public class HostScript : MonoBehaviour, ITestInterface
{
	public void TestInterfaceMethod(int test)
	{
		Debug.Log("saikou" + test);
	}
}
