/*
 * Stand-in for the one UnityEngine helper the mod calls: not the engine.
 */
using System;

namespace UnityEngine;

public static class Mathf
{
    public static float Clamp01(float value) => Math.Max(0f, Math.Min(1f, value));
}
