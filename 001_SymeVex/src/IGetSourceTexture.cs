/*
 * Contract that returns a RenderTexture from a parameterless GetSourceTex call.
 */
using UnityEngine;

public interface IGetSourceTexture
{
    RenderTexture GetSourceTex();
}
