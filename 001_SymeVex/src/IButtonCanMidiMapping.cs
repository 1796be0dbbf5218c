/*
 * Two-method contract, OnButton and LeaveButton, both taking no arguments and returning nothing.
 */
using UnityEngine;

public interface IButtonCanMidiMapping
{
    void OnButton();
    void LeaveButton();
}
