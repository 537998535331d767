using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// Gear icons the game renders from a model a mod makes (<see cref="GearIconModel"/>, handed in through
/// <see cref="UIKit.GearIcon"/>) instead of the gear's own: the game's model load of an icon job is
/// taken over, and on the next late update the mods' models are asked for the job's gear.
/// </summary>
internal static class GearIcons
{
    private static readonly List<GearIconModel> Models = new();

    // Jobs taken over, waiting for their model.
    private static readonly List<GearIconRendering.IconRenderJob> Waiting = new();

    // Jobs no mod had a model for, by native pointer: their next load is the game's own.
    private static readonly HashSet<nint> HandedBack = new();

    internal static void Add(GearIconModel model)
    {
        // The argument check runs before PatchGroups.Ensure, so a null model applies no patches.
        if (model == null) throw new ArgumentNullException(nameof(model));
        PatchGroups.Ensure(PatchGroup.GearIcons);
        Models.Add(model);
    }

    /// <summary>
    /// Gives each waiting job the first model a mod makes for its gear (mods asked in the order they
    /// handed theirs in). A job no mod makes a model for goes back to the game, which loads the gear's
    /// own model on its next step.
    /// </summary>
    internal static void Update()
    {
        if (Waiting.Count == 0) return;
        var jobs = Waiting.ToArray();
        Waiting.Clear();
        foreach (var job in jobs)
        {
            if (job == null || job.WasCollected) continue;
            var model = Make(job.gearToRender);
            if (model != null)
            {
                IconJobLoad.Complete(job, model);
                continue;
            }
            job.asyncLoadingStarted = false;
            HandedBack.Add(job.Pointer);
        }
    }

    private static GameObject? Make(Gear.GearIDRange? gear)
    {
        foreach (var make in Models.ToArray())
        {
            GameObject? model;
            string failure;
            try { model = make(gear!, out failure); }
            catch (Exception exception)
            {
                model = null;
                failure = exception.ToString();
            }
            if (model != null) return model;
            // A model that is null without a failure is a mod passing on gear that is not its own.
            if (!string.IsNullOrEmpty(failure))
                Plugin.Error("ui-gear-icon-model-failed",
                    "Gear icon model for " + gear?.PublicGearName + " failed; the game's own model is used: " + failure);
        }
        return null;
    }

    /// <summary>The game's model load of an icon job: taken over while mods have models, unless the job was
    /// handed back.</summary>
    [PatchGroup(PatchGroup.GearIcons)]
    [HarmonyPatch(typeof(GearIconRendering), nameof(GearIconRendering.StartLoading))]
    private static class JobLoad
    {
        [HarmonyPrefix]
        private static bool Prefix(GearIconRendering.IconRenderJob job)
        {
            if (Models.Count == 0 || HandedBack.Remove(job.Pointer)) return true;
            IconJobLoad.Begin(job);
            Waiting.Add(job);
            return false;
        }
    }
}
