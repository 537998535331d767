/*
 * Puts a feature group's hooks on lazily through a registry built from this plugin's assembly.
 * Ensure asks the registry first and, only when it returns true, runs the group's extra setup in
 * Subscribe, logging any failure instead of throwing.
 */
using System;
using System.Linq;
using ForgeCore;
using HarmonyLib;

namespace ForgeUI;

internal static class PatchGroups
{
    /// <summary>
    /// Each type maps to the group of its first PatchGroupAttribute, or to null when it has none. A
    /// hook that fails is logged with its group and type, not thrown.
    /// </summary>
    private static readonly LazyGroups<PatchGroup> Groups = ForgeCore.Patches.Groups<PatchGroup>(
        "EvtaNix.ForgeUI",
        typeof(Plugin).Assembly,
        type => type.GetCustomAttributes(typeof(PatchGroupAttribute), false)
            .Cast<PatchGroupAttribute>()
            .Select(attribute => (PatchGroup?)attribute.Group)
            .FirstOrDefault(),
        (group, type, error) => Plugin.Error("ui-hooks-could-not-be-put-feature",
            "Hooks of " + group + " (" + type.Name + ") could not be put on; the feature stays " +
            "unhooked: " + error));

    internal static bool Has(PatchGroup group) => Groups.Has(group);

    // A group's hooks are put on only on first use, not at plugin load.
    internal static void Ensure(PatchGroup group)
    {
        if (!Groups.Ensure(group))
        {
            return;
        }

        try
        {
            // Setup errors are logged here, so one broken group does not stop its caller.
            Subscribe(group);
        }
        catch (Exception error)
        {
            Plugin.Error("ui-hooks-could-not-be-set-up",
                "Hooks of " + group + " could not be set up; the feature stays unhooked: " + error);
        }
    }

    private static void Subscribe(PatchGroup group)
    {
        // Groups without a case get only their hooks and no extra setup.
        switch (group)
        {
            case PatchGroup.Objectives:
                GameObjectives.Subscribe();
                UIKit.ObjectivesReading.ReadInFull();
                return;
            case PatchGroup.Inventory:
                UIKit.InventoryReading.ReadInFull();
                return;
            case PatchGroup.Intel:
                GameWardenIntel.Subscribe();
                return;
        }
    }
}
