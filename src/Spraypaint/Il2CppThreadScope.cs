/*
 * Attaches the calling thread to the IL2CPP runtime through GameAssembly.dll exports, records
 * success separately for each thread, and swallows any exception.
 */
using System;
using System.Runtime.InteropServices;

namespace SprayPaint;

internal static class Il2CppThreadScope
{
    /// <summary>
    /// ThreadStatic gives each thread its own flag.
    /// </summary>
    [ThreadStatic]
    private static bool s_attached;

    internal static void AttachCurrentThread()
    {
        if (s_attached)
        {
            return;
        }

        try
        {
            var domain = il2cpp_domain_get();
            // With no domain the flag stays false, so a later call on this thread tries again.
            if (domain == IntPtr.Zero)
            {
                return;
            }

            s_attached = il2cpp_thread_attach(domain) != IntPtr.Zero;
        }
        catch
        {
        }
    }

    [DllImport("GameAssembly.dll", EntryPoint = "il2cpp_domain_get", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr il2cpp_domain_get();

    [DllImport("GameAssembly.dll", EntryPoint = "il2cpp_thread_attach", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr il2cpp_thread_attach(IntPtr domain);
}
