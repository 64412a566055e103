/*
 * Owns the mod's materials. On first demand, an asset bundle embedded in the assembly is read into
 * memory, and the snow, ice and snowflake materials are built lazily from its "surface" and
 * "flake" shaders. Snow and ice share one shader; ice is switched to alpha-blended transparency.
 * Any load or shader failure sets a latch, after which every material request returns null without
 * retrying. Clear destroys the materials but keeps the bundle, while Dispose also unloads the
 * bundle.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;

using MelonLoader;

using System;
using System.IO;

using UnityEngine;
using UnityEngine.Rendering;

namespace BoneWinter
{
    internal sealed class WinterLook : IDisposable
    {
        readonly MelonLogger.Instance log;
        AssetBundle bundle;
        Material snow;
        Material ice;
        Material flakes;
        bool failed;

        internal WinterLook(MelonLogger.Instance log)
        {
            this.log = log;
        }

        /// <summary>
        /// Unity's bool conversion treats a destroyed material as missing, so after Clear the next
        /// access rebuilds it. A failed build stores null, and later accesses return null through
        /// the failed latch.
        /// </summary>
        internal Material Snow => snow ? snow : snow = CreateSurface(false);

        internal Material Ice => ice ? ice : ice = CreateSurface(true);

        internal Material Flakes
        {
            get
            {
                return flakes ? flakes : flakes = Create("flake", "BoneWinter snowfall");
            }
        }

        Material CreateSurface(bool frozen)
        {
            Material result = Create("surface", frozen ? "BoneWinter ice" : "BoneWinter snow");

            if (!result)
            {
                return null;
            }

            // bundle is loaded here, since Create only returns a material after the bundle loads.
            result.SetTexture("_Detail", bundle.LoadAsset<Texture2D>("detail"));

            if (frozen)
            {
                result.SetFloat("_Ice", 1);
                // Standard alpha blending without depth writes, queued at Transparent + 15 so ice
                // draws after ordinary transparent geometry.
                result.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
                result.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
                result.SetFloat("_WriteDepth", 0);
                result.SetOverrideTag("RenderType", "Transparent");
                result.renderQueue = (int)RenderQueue.Transparent + 15;
            }

            return result;
        }

        Material Create(string shaderAsset, string label)
        {
            // failed is never cleared, so one failure disables all three materials for this
            // instance's lifetime.
            if (failed)
            {
                return null;
            }

            try
            {
                if (!bundle)
                {
                    using Stream stream = typeof(WinterLook).Assembly.GetManifestResourceStream("BoneWinter.assets") ?? throw new InvalidOperationException("Embedded material bundle is missing.");
                    using MemoryStream snapshot = new();

                    // The stream is copied into a byte array because LoadFromMemory takes an
                    // Il2Cpp byte array.
                    stream.CopyTo(snapshot);
                    bundle = AssetBundle.LoadFromMemory(new Il2CppStructArray<byte>(snapshot.ToArray()));

                    if (!bundle)
                    {
                        throw new InvalidOperationException("Unity rejected the embedded material bundle.");
                    }

                    log.Msg("Loaded the winter material bundle.");
                }

                Shader shader = bundle.LoadAsset<Shader>(shaderAsset);

                if (!shader || !shader.isSupported)
                {
                    throw new InvalidOperationException("The " + shaderAsset + " shader is unavailable on this graphics device.");
                }

                Material material = new(shader);

                material.name = label;
                return material;
            }
            catch (Exception exception)
            {
                failed = true;
                log.Error("Could not initialize winter materials: " + exception.Message);
                return null;
            }
        }

        internal void Clear()
        {
            if (snow)
            {
                Object.Destroy(snow);
            }

            if (ice)
            {
                Object.Destroy(ice);
            }

            if (flakes)
            {
                Object.Destroy(flakes);
            }

            snow = ice = flakes = null;
        }

        public void Dispose()
        {
            Clear();

            if (bundle)
            {
                // Passing true also unloads the objects loaded from the bundle, such as its
                // shaders and detail texture.
                bundle.Unload(true);
            }

            bundle = null;
        }
    }
}
