// Draws a textured quad: the desktop frame, then the cursor over it.
Texture2D ShaderTexture : register(t0);
SamplerState Sampler : register(s0);

struct VertexShaderInput
{
    float3 Position : POSITION;
    float2 TexCoord : TEXCOORD;
};

struct PixelShaderInput
{
    float4 Position : SV_POSITION;
    float2 TexCoord : TEXCOORD;
};

PixelShaderInput VS(VertexShaderInput input)
{
    PixelShaderInput output;
    output.Position = float4(input.Position, 1.0f);
    output.TexCoord = input.TexCoord;
    return output;
}

float4 PS(PixelShaderInput input) : SV_Target
{
    return ShaderTexture.Sample(Sampler, input.TexCoord);
}
