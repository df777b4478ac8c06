// Stand-in for the Unity engine: the UnityEngine.Rendering enums.
namespace UnityEngine.Rendering;

public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

public enum GraphicsDeviceType { Null, Direct3D11, Direct3D12, OpenGLCore, Metal, Vulkan }
