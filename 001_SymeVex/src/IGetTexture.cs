/*
 * Contract that returns a RenderTexture from a parameterless GetTex call.
 */
using UnityEngine;

public interface IGetTexture
{
    RenderTexture GetTex();
}
