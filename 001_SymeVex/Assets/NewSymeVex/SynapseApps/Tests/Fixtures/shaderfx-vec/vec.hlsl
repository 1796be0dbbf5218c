// Vector-parameter test effect: offsets the input by uOffset and mixes it towards uTint by uAmount.
cbuffer Builtins : register(b0) { float2 iResolution; };
cbuffer Params : register(b1) { float4 uTint; float2 uOffset; float uAmount; };
Texture2D<float4> inputTexture : register(t0);
SamplerState inputSampler : register(s0);
RWTexture2D<float4> outputTexture : register(u0);

[numthreads(8, 8, 1)]
void main(uint3 id : SV_DispatchThreadID)
{
    if (id.x >= (uint)iResolution.x || id.y >= (uint)iResolution.y) return;
    float2 uv = (float2(id.xy) + 0.5) / iResolution;
    float4 c = inputTexture.SampleLevel(inputSampler, frac(uv + uOffset), 0);
    outputTexture[id.xy] = lerp(c, c * uTint, uAmount);
}
