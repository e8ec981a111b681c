// Stand-in for OpenTK 4's OpenTK.Graphics.OpenGL enums, written from MidiX's callers. Only the
// members MidiX uses are present, each at the numeric value the OpenGL specification gives it;
// FramebufferErrorCode keeps all its statuses, as the capture surface's error message prints the
// status by name.
using System;

namespace OpenTK.Graphics.OpenGL;

/// <summary>
/// These enums hold far fewer members than OpenTK's. A GL value not named here still casts and
/// compares by its number, but it formats as digits rather than a member name, as any unnamed enum
/// value does in .NET.
/// </summary>
public enum ShaderType
{
    FragmentShader = 0x8B30,
    VertexShader = 0x8B31,
}

public enum ShaderParameter
{
    CompileStatus = 0x8B81,
}

public enum GetProgramParameterName
{
    LinkStatus = 0x8B82,
}

public enum StringName
{
    Vendor = 0x1F00,
    Renderer = 0x1F01,
    Version = 0x1F02,
}

public enum BufferTarget
{
    ArrayBuffer = 0x8892,
    ElementArrayBuffer = 0x8893,
}

public enum BufferUsageHint
{
    StreamDraw = 0x88E0,
    StaticDraw = 0x88E4,
    DynamicDraw = 0x88E8,
}

public enum VertexAttribPointerType
{
    Float = 0x1406,
}

public enum DrawElementsType
{
    UnsignedInt = 0x1405,
}

public enum PrimitiveType
{
    Triangles = 0x0004,
    TriangleStrip = 0x0005,
    TriangleFan = 0x0006,
}

public enum EnableCap
{
    CullFace = 0x0B44,
    DepthTest = 0x0B71,
    Blend = 0x0BE2,
    ScissorTest = 0x0C11,
}

public enum BlendingFactor
{
    One = 1,
    SrcAlpha = 0x0302,
    OneMinusSrcAlpha = 0x0303,
}

public enum BlendingFactorSrc
{
    Zero = 0,
    SrcAlpha = 0x0302,
}

public enum BlendingFactorDest
{
    One = 1,
}

[Flags]
public enum ClearBufferMask
{
    DepthBufferBit = 0x0100,
    StencilBufferBit = 0x0400,
    ColorBufferBit = 0x4000,
}

public enum GetPName
{
    UnpackAlignment = 0x0CF5,
    MaxTextureSize = 0x0D33,
    TextureBinding2D = 0x8069,
    MaxRenderbufferSize = 0x84E8,
    VertexArrayBinding = 0x85B5,
    FramebufferBinding = 0x8CA6,
    RenderbufferBinding = 0x8CA7,
}

public enum PixelStoreParameter
{
    UnpackAlignment = 0x0CF5,
}

public enum TextureTarget
{
    Texture2D = 0x0DE1,
}

public enum TextureUnit
{
    Texture0 = 0x84C0,
}

public enum TextureParameterName
{
    TextureMagFilter = 0x2800,
    TextureMinFilter = 0x2801,
    TextureWrapS = 0x2802,
    TextureWrapT = 0x2803,
}

public enum TextureMinFilter
{
    Linear = 0x2601,
}

public enum TextureMagFilter
{
    Linear = 0x2601,
}

public enum TextureWrapMode
{
    ClampToEdge = 0x812F,
}

public enum PixelInternalFormat
{
    Rgba = 0x1908,
}

public enum PixelFormat
{
    Rgba = 0x1908,
    Bgra = 0x80E1,
}

public enum PixelType
{
    UnsignedByte = 0x1401,
}

public enum FramebufferTarget
{
    ReadFramebuffer = 0x8CA8,
    DrawFramebuffer = 0x8CA9,
    Framebuffer = 0x8D40,
}

public enum FramebufferAttachment
{
    DepthStencilAttachment = 0x821A,
    ColorAttachment0 = 0x8CE0,
}

public enum FramebufferErrorCode
{
    FramebufferUndefined = 0x8219,
    FramebufferComplete = 0x8CD5,
    FramebufferIncompleteAttachment = 0x8CD6,
    FramebufferIncompleteMissingAttachment = 0x8CD7,
    FramebufferIncompleteDrawBuffer = 0x8CDB,
    FramebufferIncompleteReadBuffer = 0x8CDC,
    FramebufferUnsupported = 0x8CDD,
    FramebufferIncompleteMultisample = 0x8D56,
}

public enum RenderbufferTarget
{
    Renderbuffer = 0x8D41,
}

public enum RenderbufferStorage
{
    Rgba8 = 0x8058,
    Depth24Stencil8 = 0x88F0,
}

public enum BlitFramebufferFilter
{
    Linear = 0x2601,
}

public enum ReadBufferMode
{
    ColorAttachment0 = 0x8CE0,
}
