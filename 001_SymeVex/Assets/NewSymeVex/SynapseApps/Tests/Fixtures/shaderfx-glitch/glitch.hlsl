// Glitch test effect: shifts rows of the input sideways by a time-varying amount scaled by uIntensity.
cbuffer Builtins : register(b0) { float2 iResolution; float iTime; };
cbuffer Params : register(b1) { float uIntensity; };
Texture2D<float4> inputTexture : register(t0);
SamplerState inputSampler : register(s0);
RWTexture2D<float4> outputTexture : register(u0);

float hash(float n) { return frac(sin(n) * 43758.5453); }

[numthreads(8, 8, 1)]
void main(uint3 id : SV_DispatchThreadID)
{
    if (id.x >= (uint)iResolution.x || id.y >= (uint)iResolution.y) return;
    float2 uv = (float2(id.xy) + 0.5) / iResolution;
    float row = floor(uv.y * 32.0);
    float shift = (hash(row + floor(iTime * 8.0)) - 0.5) * 0.2 * uIntensity;
    outputTexture[id.xy] = inputTexture.SampleLevel(inputSampler, float2(frac(uv.x + shift), uv.y), 0);
}
