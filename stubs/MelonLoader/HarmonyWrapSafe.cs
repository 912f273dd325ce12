// Stand-in for MelonLoader's HarmonyLib.HarmonyWrapSafe: the loader logs an exception from such a patch instead of throwing it.
using System;

namespace HarmonyLib
{
    [AttributeUsage(AttributeTargets.Method)]
    public class HarmonyWrapSafe : Attribute
    {
    }
}
