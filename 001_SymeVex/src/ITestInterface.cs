/*
 * Contract with a single method that takes one integer argument.
 */
using UnityEngine;

public interface ITestInterface
{
    void TestInterfaceMethod(int test);
}
