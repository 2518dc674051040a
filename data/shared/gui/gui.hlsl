// Pixel shaders of the GUI and of the screen effects (placeholders).
sampler2D DecalTexture : register(s0);

// Colour and alpha the game fades and tints GUI elements with (Ogre.SetAlpha, Ogre.SetColour).
float4 uColourModulationFactor;

// The contrast setting: the exponent is 2 - contrast (RenderWindowManager).
float3 uGammaExponent;

float4 gui_ps(float2 uv : TEXCOORD0) : COLOR
{
	return tex2D(DecalTexture, uv) * uColourModulationFactor;
}

float4 screen_ps(float2 uv : TEXCOORD0) : COLOR
{
	float4 colour = tex2D(DecalTexture, uv);
	return float4(pow(colour.rgb, uGammaExponent.x), colour.a);
}
