// Stand-in for OpenTK 4's OpenTK.Graphics.OpenGL.GL, written from MidiX's callers. It holds only the
// overloads src/ calls. Every entry point is resolved by name through the IBindingsContext given
// to LoadBindings, on its first call after LoadBindings, and called through an unmanaged function
// pointer. Object names are passed as int, as OpenTK does.
using System;
using System.Runtime.InteropServices;
using System.Text;
using OpenTK.Mathematics;

namespace OpenTK.Graphics.OpenGL;

public static unsafe class GL
{
    private const int InfoLogLength = 0x8B84;

    private static IBindingsContext? s_context;

    // Bumped by LoadBindings, so every entry point is resolved again for the new context.
    private static int s_generation;

    private struct Entry
    {
        public IntPtr Address;
        public int Generation;
    }

    public static void LoadBindings(IBindingsContext context)
    {
        s_context = context ?? throw new ArgumentNullException(nameof(context));
        s_generation++;
    }

    /// <summary>
    /// Each entry point is looked up on its first call after a LoadBindings and cached in its Entry
    /// together with the current generation. A missing context gives InvalidOperationException, and
    /// a zero address gives EntryPointNotFoundException. This differs from OpenTK, whose
    /// LoadBindings looks up every entry point at once.
    /// </summary>
    private static IntPtr Get(ref Entry entry, string name)
    {
        if (entry.Generation != s_generation)
        {
            if (s_context is null)
                throw new InvalidOperationException($"GL.LoadBindings must be called before {name}.");
            IntPtr address = s_context.GetProcAddress(name);
            if (address == IntPtr.Zero)
                throw new EntryPointNotFoundException($"{name} is not available in the current OpenGL context.");
            entry.Address = address;
            entry.Generation = s_generation;
        }
        return entry.Address;
    }

    private static byte Bool(bool value) => value ? (byte)1 : (byte)0;

    private static byte[] NullTerminatedUtf8(string value) => Encoding.UTF8.GetBytes(value + "\0");

    // State

    private static Entry s_enable, s_disable, s_blendFunc, s_blendFuncSeparate, s_colorMask, s_depthMask;
    private static Entry s_viewport, s_clearColor, s_clear, s_pixelStorei, s_getIntegerv, s_getString;

    public static void Enable(EnableCap cap) =>
        ((delegate* unmanaged<int, void>)Get(ref s_enable, "glEnable"))((int)cap);

    public static void Disable(EnableCap cap) =>
        ((delegate* unmanaged<int, void>)Get(ref s_disable, "glDisable"))((int)cap);

    public static void BlendFunc(BlendingFactor sfactor, BlendingFactor dfactor) =>
        ((delegate* unmanaged<int, int, void>)Get(ref s_blendFunc, "glBlendFunc"))((int)sfactor, (int)dfactor);

    public static void BlendFuncSeparate(BlendingFactorSrc sfactorRGB, BlendingFactorDest dfactorRGB, BlendingFactorSrc sfactorAlpha, BlendingFactorDest dfactorAlpha) =>
        ((delegate* unmanaged<int, int, int, int, void>)Get(ref s_blendFuncSeparate, "glBlendFuncSeparate"))(
            (int)sfactorRGB, (int)dfactorRGB, (int)sfactorAlpha, (int)dfactorAlpha);

    public static void ColorMask(bool red, bool green, bool blue, bool alpha) =>
        ((delegate* unmanaged<byte, byte, byte, byte, void>)Get(ref s_colorMask, "glColorMask"))(
            Bool(red), Bool(green), Bool(blue), Bool(alpha));

    public static void DepthMask(bool flag) =>
        ((delegate* unmanaged<byte, void>)Get(ref s_depthMask, "glDepthMask"))(Bool(flag));

    public static void Viewport(int x, int y, int width, int height) =>
        ((delegate* unmanaged<int, int, int, int, void>)Get(ref s_viewport, "glViewport"))(x, y, width, height);

    public static void ClearColor(float red, float green, float blue, float alpha) =>
        ((delegate* unmanaged<float, float, float, float, void>)Get(ref s_clearColor, "glClearColor"))(red, green, blue, alpha);

    public static void Clear(ClearBufferMask mask) =>
        ((delegate* unmanaged<int, void>)Get(ref s_clear, "glClear"))((int)mask);

    public static void PixelStore(PixelStoreParameter pname, int param) =>
        ((delegate* unmanaged<int, int, void>)Get(ref s_pixelStorei, "glPixelStorei"))((int)pname, param);

    public static void GetInteger(GetPName pname, out int data)
    {
        fixed (int* pointer = &data)
            ((delegate* unmanaged<int, int*, void>)Get(ref s_getIntegerv, "glGetIntegerv"))((int)pname, pointer);
    }

    public static string? GetString(StringName name)
    {
        byte* text = ((delegate* unmanaged<int, byte*>)Get(ref s_getString, "glGetString"))((int)name);
        return Marshal.PtrToStringUTF8((IntPtr)text);
    }

    // Shaders and programs

    private static Entry s_createShader, s_shaderSource, s_compileShader, s_getShaderiv, s_getShaderInfoLog, s_deleteShader;
    private static Entry s_createProgram, s_attachShader, s_detachShader, s_bindAttribLocation, s_linkProgram;
    private static Entry s_getProgramiv, s_getProgramInfoLog, s_useProgram, s_deleteProgram;

    public static int CreateShader(ShaderType type) =>
        ((delegate* unmanaged<int, int>)Get(ref s_createShader, "glCreateShader"))((int)type);

    public static void ShaderSource(int shader, string @string)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(@string);
        fixed (byte* text = bytes)
        {
            byte* source = text;
            int length = bytes.Length;
            ((delegate* unmanaged<int, int, byte**, int*, void>)Get(ref s_shaderSource, "glShaderSource"))(shader, 1, &source, &length);
        }
    }

    public static void CompileShader(int shader) =>
        ((delegate* unmanaged<int, void>)Get(ref s_compileShader, "glCompileShader"))(shader);

    public static void GetShader(int shader, ShaderParameter pname, out int @params) =>
        @params = GetShaderInteger(shader, (int)pname);

    private static int GetShaderInteger(int shader, int pname)
    {
        int value;
        ((delegate* unmanaged<int, int, int*, void>)Get(ref s_getShaderiv, "glGetShaderiv"))(shader, pname, &value);
        return value;
    }

    public static string GetShaderInfoLog(int shader)
    {
        int capacity = GetShaderInteger(shader, InfoLogLength);
        if (capacity <= 0)
            return string.Empty;
        byte[] buffer = new byte[capacity];
        int length;
        fixed (byte* text = buffer)
            ((delegate* unmanaged<int, int, int*, byte*, void>)Get(ref s_getShaderInfoLog, "glGetShaderInfoLog"))(shader, capacity, &length, text);
        return Encoding.UTF8.GetString(buffer, 0, Math.Clamp(length, 0, capacity));
    }

    public static void DeleteShader(int shader) =>
        ((delegate* unmanaged<int, void>)Get(ref s_deleteShader, "glDeleteShader"))(shader);

    public static int CreateProgram() =>
        ((delegate* unmanaged<int>)Get(ref s_createProgram, "glCreateProgram"))();

    public static void AttachShader(int program, int shader) =>
        ((delegate* unmanaged<int, int, void>)Get(ref s_attachShader, "glAttachShader"))(program, shader);

    public static void DetachShader(int program, int shader) =>
        ((delegate* unmanaged<int, int, void>)Get(ref s_detachShader, "glDetachShader"))(program, shader);

    public static void BindAttribLocation(int program, int index, string name)
    {
        fixed (byte* text = NullTerminatedUtf8(name))
            ((delegate* unmanaged<int, int, byte*, void>)Get(ref s_bindAttribLocation, "glBindAttribLocation"))(program, index, text);
    }

    public static void LinkProgram(int program) =>
        ((delegate* unmanaged<int, void>)Get(ref s_linkProgram, "glLinkProgram"))(program);

    public static void GetProgram(int program, GetProgramParameterName pname, out int @params) =>
        @params = GetProgramInteger(program, (int)pname);

    private static int GetProgramInteger(int program, int pname)
    {
        int value;
        ((delegate* unmanaged<int, int, int*, void>)Get(ref s_getProgramiv, "glGetProgramiv"))(program, pname, &value);
        return value;
    }

    public static string GetProgramInfoLog(int program)
    {
        int capacity = GetProgramInteger(program, InfoLogLength);
        if (capacity <= 0)
            return string.Empty;
        byte[] buffer = new byte[capacity];
        int length;
        fixed (byte* text = buffer)
            ((delegate* unmanaged<int, int, int*, byte*, void>)Get(ref s_getProgramInfoLog, "glGetProgramInfoLog"))(program, capacity, &length, text);
        return Encoding.UTF8.GetString(buffer, 0, Math.Clamp(length, 0, capacity));
    }

    public static void UseProgram(int program) =>
        ((delegate* unmanaged<int, void>)Get(ref s_useProgram, "glUseProgram"))(program);

    public static void DeleteProgram(int program) =>
        ((delegate* unmanaged<int, void>)Get(ref s_deleteProgram, "glDeleteProgram"))(program);

    // Uniforms

    private static Entry s_getUniformLocation, s_uniform1i, s_uniform1f, s_uniform2f, s_uniform4f, s_uniform4fv, s_uniformMatrix4fv;

    public static int GetUniformLocation(int program, string name)
    {
        fixed (byte* text = NullTerminatedUtf8(name))
            return ((delegate* unmanaged<int, byte*, int>)Get(ref s_getUniformLocation, "glGetUniformLocation"))(program, text);
    }

    public static void Uniform1(int location, int v0) =>
        ((delegate* unmanaged<int, int, void>)Get(ref s_uniform1i, "glUniform1i"))(location, v0);

    public static void Uniform1(int location, float v0) =>
        ((delegate* unmanaged<int, float, void>)Get(ref s_uniform1f, "glUniform1f"))(location, v0);

    public static void Uniform2(int location, float v0, float v1) =>
        ((delegate* unmanaged<int, float, float, void>)Get(ref s_uniform2f, "glUniform2f"))(location, v0, v1);

    public static void Uniform2(int location, Vector2 vector) =>
        Uniform2(location, vector.X, vector.Y);

    public static void Uniform4(int location, float v0, float v1, float v2, float v3) =>
        ((delegate* unmanaged<int, float, float, float, float, void>)Get(ref s_uniform4f, "glUniform4f"))(location, v0, v1, v2, v3);

    public static void Uniform4(int location, Vector4 vector) =>
        Uniform4(location, vector.X, vector.Y, vector.Z, vector.W);

    /// <summary>Uploads <paramref name="count"/> vec4 values (4 floats each) from <paramref name="value"/>.</summary>
    public static void Uniform4(int location, int count, float[] value)
    {
        fixed (float* pointer = value)
            ((delegate* unmanaged<int, int, float*, void>)Get(ref s_uniform4fv, "glUniform4fv"))(location, count, pointer);
    }

    /// <summary>
    /// Uploads the matrix's 16 floats in memory order, Row0 first, as OpenTK does. GLSL reads them
    /// column-major, so a shader's <c>matrix * position</c> equals the row-vector product
    /// <c>position * matrix</c>.
    /// </summary>
    public static void UniformMatrix4(int location, bool transpose, ref Matrix4 matrix)
    {
        fixed (Matrix4* pointer = &matrix)
            ((delegate* unmanaged<int, int, byte, float*, void>)Get(ref s_uniformMatrix4fv, "glUniformMatrix4fv"))(
                location, 1, Bool(transpose), (float*)pointer);
    }

    // Buffers and vertex arrays

    private static Entry s_genBuffers, s_deleteBuffers, s_bindBuffer, s_bufferData, s_bufferSubData;
    private static Entry s_genVertexArrays, s_deleteVertexArrays, s_bindVertexArray;
    private static Entry s_vertexAttribPointer, s_enableVertexAttribArray, s_disableVertexAttribArray, s_vertexAttribDivisor;

    public static int GenBuffer()
    {
        GenBuffers(1, out int buffer);
        return buffer;
    }

    public static void GenBuffers(int n, out int buffers)
    {
        fixed (int* pointer = &buffers)
            ((delegate* unmanaged<int, int*, void>)Get(ref s_genBuffers, "glGenBuffers"))(n, pointer);
    }

    public static void DeleteBuffer(int buffer) => DeleteBuffers(1, ref buffer);

    public static void DeleteBuffers(int n, ref int buffers)
    {
        fixed (int* pointer = &buffers)
            ((delegate* unmanaged<int, int*, void>)Get(ref s_deleteBuffers, "glDeleteBuffers"))(n, pointer);
    }

    public static void DeleteBuffers(int n, int[] buffers)
    {
        fixed (int* pointer = buffers)
            ((delegate* unmanaged<int, int*, void>)Get(ref s_deleteBuffers, "glDeleteBuffers"))(n, pointer);
    }

    public static void BindBuffer(BufferTarget target, int buffer) =>
        ((delegate* unmanaged<int, int, void>)Get(ref s_bindBuffer, "glBindBuffer"))((int)target, buffer);

    public static void BufferData(BufferTarget target, int size, IntPtr data, BufferUsageHint usage) =>
        ((delegate* unmanaged<int, nint, void*, int, void>)Get(ref s_bufferData, "glBufferData"))(
            (int)target, size, (void*)data, (int)usage);

    public static void BufferData<T>(BufferTarget target, int size, T[] data, BufferUsageHint usage)
        where T : unmanaged
    {
        fixed (T* pointer = data)
            BufferData(target, size, (IntPtr)pointer, usage);
    }

    public static void BufferSubData<T>(BufferTarget target, IntPtr offset, int size, T[] data)
        where T : unmanaged
    {
        fixed (T* pointer = data)
            ((delegate* unmanaged<int, nint, nint, void*, void>)Get(ref s_bufferSubData, "glBufferSubData"))(
                (int)target, offset, size, pointer);
    }

    public static int GenVertexArray()
    {
        GenVertexArrays(1, out int array);
        return array;
    }

    public static void GenVertexArrays(int n, out int arrays)
    {
        fixed (int* pointer = &arrays)
            ((delegate* unmanaged<int, int*, void>)Get(ref s_genVertexArrays, "glGenVertexArrays"))(n, pointer);
    }

    public static void DeleteVertexArray(int array) => DeleteVertexArrays(1, ref array);

    public static void DeleteVertexArrays(int n, ref int arrays)
    {
        fixed (int* pointer = &arrays)
            ((delegate* unmanaged<int, int*, void>)Get(ref s_deleteVertexArrays, "glDeleteVertexArrays"))(n, pointer);
    }

    public static void DeleteVertexArrays(int n, int[] arrays)
    {
        fixed (int* pointer = arrays)
            ((delegate* unmanaged<int, int*, void>)Get(ref s_deleteVertexArrays, "glDeleteVertexArrays"))(n, pointer);
    }

    public static void BindVertexArray(int array) =>
        ((delegate* unmanaged<int, void>)Get(ref s_bindVertexArray, "glBindVertexArray"))(array);

    public static void VertexAttribPointer(int index, int size, VertexAttribPointerType type, bool normalized, int stride, IntPtr pointer) =>
        ((delegate* unmanaged<int, int, int, byte, int, void*, void>)Get(ref s_vertexAttribPointer, "glVertexAttribPointer"))(
            index, size, (int)type, Bool(normalized), stride, (void*)pointer);

    /// <summary>As above, with <paramref name="offset"/> a byte offset into the bound array buffer.</summary>
    public static void VertexAttribPointer(int index, int size, VertexAttribPointerType type, bool normalized, int stride, int offset) =>
        VertexAttribPointer(index, size, type, normalized, stride, (IntPtr)offset);

    public static void EnableVertexAttribArray(int index) =>
        ((delegate* unmanaged<int, void>)Get(ref s_enableVertexAttribArray, "glEnableVertexAttribArray"))(index);

    public static void DisableVertexAttribArray(int index) =>
        ((delegate* unmanaged<int, void>)Get(ref s_disableVertexAttribArray, "glDisableVertexAttribArray"))(index);

    public static void VertexAttribDivisor(int index, int divisor) =>
        ((delegate* unmanaged<int, int, void>)Get(ref s_vertexAttribDivisor, "glVertexAttribDivisor"))(index, divisor);

    // Drawing

    private static Entry s_drawArrays, s_drawArraysInstanced, s_drawElements;

    public static void DrawArrays(PrimitiveType mode, int first, int count) =>
        ((delegate* unmanaged<int, int, int, void>)Get(ref s_drawArrays, "glDrawArrays"))((int)mode, first, count);

    public static void DrawArraysInstanced(PrimitiveType mode, int first, int count, int instancecount) =>
        ((delegate* unmanaged<int, int, int, int, void>)Get(ref s_drawArraysInstanced, "glDrawArraysInstanced"))(
            (int)mode, first, count, instancecount);

    public static void DrawElements(PrimitiveType mode, int count, DrawElementsType type, IntPtr indices) =>
        ((delegate* unmanaged<int, int, int, void*, void>)Get(ref s_drawElements, "glDrawElements"))(
            (int)mode, count, (int)type, (void*)indices);

    // Textures

    private static Entry s_genTextures, s_deleteTextures, s_bindTexture, s_activeTexture;
    private static Entry s_texParameteri, s_texImage2D, s_texSubImage2D;

    public static int GenTexture()
    {
        GenTextures(1, out int texture);
        return texture;
    }

    public static void GenTextures(int n, out int textures)
    {
        fixed (int* pointer = &textures)
            ((delegate* unmanaged<int, int*, void>)Get(ref s_genTextures, "glGenTextures"))(n, pointer);
    }

    public static void DeleteTexture(int texture) =>
        ((delegate* unmanaged<int, int*, void>)Get(ref s_deleteTextures, "glDeleteTextures"))(1, &texture);

    public static void BindTexture(TextureTarget target, int texture) =>
        ((delegate* unmanaged<int, int, void>)Get(ref s_bindTexture, "glBindTexture"))((int)target, texture);

    public static void ActiveTexture(TextureUnit texture) =>
        ((delegate* unmanaged<int, void>)Get(ref s_activeTexture, "glActiveTexture"))((int)texture);

    public static void TexParameter(TextureTarget target, TextureParameterName pname, int param) =>
        ((delegate* unmanaged<int, int, int, void>)Get(ref s_texParameteri, "glTexParameteri"))((int)target, (int)pname, param);

    public static void TexImage2D(TextureTarget target, int level, PixelInternalFormat internalformat, int width, int height, int border,
        PixelFormat format, PixelType type, IntPtr pixels) =>
        ((delegate* unmanaged<int, int, int, int, int, int, int, int, void*, void>)Get(ref s_texImage2D, "glTexImage2D"))(
            (int)target, level, (int)internalformat, width, height, border, (int)format, (int)type, (void*)pixels);

    public static void TexSubImage2D(TextureTarget target, int level, int xoffset, int yoffset, int width, int height,
        PixelFormat format, PixelType type, IntPtr pixels) =>
        ((delegate* unmanaged<int, int, int, int, int, int, int, int, void*, void>)Get(ref s_texSubImage2D, "glTexSubImage2D"))(
            (int)target, level, xoffset, yoffset, width, height, (int)format, (int)type, (void*)pixels);

    // Framebuffers, renderbuffers and read-back (offscreen capture)

    private static Entry s_genFramebuffers, s_deleteFramebuffers, s_bindFramebuffer;
    private static Entry s_framebufferRenderbuffer, s_checkFramebufferStatus, s_blitFramebuffer;
    private static Entry s_genRenderbuffers, s_deleteRenderbuffers, s_bindRenderbuffer, s_renderbufferStorage;
    private static Entry s_readBuffer, s_readPixels;

    public static int GenFramebuffer()
    {
        int framebuffer;
        ((delegate* unmanaged<int, int*, void>)Get(ref s_genFramebuffers, "glGenFramebuffers"))(1, &framebuffer);
        return framebuffer;
    }

    public static void DeleteFramebuffer(int framebuffer) =>
        ((delegate* unmanaged<int, int*, void>)Get(ref s_deleteFramebuffers, "glDeleteFramebuffers"))(1, &framebuffer);

    public static void BindFramebuffer(FramebufferTarget target, int framebuffer) =>
        ((delegate* unmanaged<int, int, void>)Get(ref s_bindFramebuffer, "glBindFramebuffer"))((int)target, framebuffer);

    public static void FramebufferRenderbuffer(FramebufferTarget target, FramebufferAttachment attachment, RenderbufferTarget renderbuffertarget, int renderbuffer) =>
        ((delegate* unmanaged<int, int, int, int, void>)Get(ref s_framebufferRenderbuffer, "glFramebufferRenderbuffer"))(
            (int)target, (int)attachment, (int)renderbuffertarget, renderbuffer);

    public static FramebufferErrorCode CheckFramebufferStatus(FramebufferTarget target) =>
        (FramebufferErrorCode)((delegate* unmanaged<int, int>)Get(ref s_checkFramebufferStatus, "glCheckFramebufferStatus"))((int)target);

    public static void BlitFramebuffer(int srcX0, int srcY0, int srcX1, int srcY1, int dstX0, int dstY0, int dstX1, int dstY1,
        ClearBufferMask mask, BlitFramebufferFilter filter) =>
        ((delegate* unmanaged<int, int, int, int, int, int, int, int, int, int, void>)Get(ref s_blitFramebuffer, "glBlitFramebuffer"))(
            srcX0, srcY0, srcX1, srcY1, dstX0, dstY0, dstX1, dstY1, (int)mask, (int)filter);

    public static int GenRenderbuffer()
    {
        int renderbuffer;
        ((delegate* unmanaged<int, int*, void>)Get(ref s_genRenderbuffers, "glGenRenderbuffers"))(1, &renderbuffer);
        return renderbuffer;
    }

    public static void DeleteRenderbuffer(int renderbuffer) =>
        ((delegate* unmanaged<int, int*, void>)Get(ref s_deleteRenderbuffers, "glDeleteRenderbuffers"))(1, &renderbuffer);

    public static void BindRenderbuffer(RenderbufferTarget target, int renderbuffer) =>
        ((delegate* unmanaged<int, int, void>)Get(ref s_bindRenderbuffer, "glBindRenderbuffer"))((int)target, renderbuffer);

    public static void RenderbufferStorage(RenderbufferTarget target, RenderbufferStorage internalformat, int width, int height) =>
        ((delegate* unmanaged<int, int, int, int, void>)Get(ref s_renderbufferStorage, "glRenderbufferStorage"))(
            (int)target, (int)internalformat, width, height);

    public static void ReadBuffer(ReadBufferMode src) =>
        ((delegate* unmanaged<int, void>)Get(ref s_readBuffer, "glReadBuffer"))((int)src);

    public static void ReadPixels<T>(int x, int y, int width, int height, PixelFormat format, PixelType type, T[] pixels)
        where T : unmanaged
    {
        fixed (T* pointer = pixels)
            ((delegate* unmanaged<int, int, int, int, int, int, void*, void>)Get(ref s_readPixels, "glReadPixels"))(
                x, y, width, height, (int)format, (int)type, pointer);
    }
}
