// Plain stand-in for the Unity engine: rendering enums (no rendering happens).
namespace UnityEngine.Rendering;

public enum GraphicsDeviceType { Null, Direct3D11, Direct3D12, OpenGLCore, Vulkan, Metal }
public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume, CustomProvided }
public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
