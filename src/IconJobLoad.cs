using UnityEngine;

namespace ForgeUI;

/// <summary>
/// Sets up the native job fields an icon load needs: one result per data, and the job
/// switched to async-done state once its model is known.
/// </summary>
internal static class IconJobLoad
{
    /// <summary>
    /// Gives the job one default-constructed result per data, with the gear id copied
    /// into each result, and marks the load as started; asyncLoadingDone stays false
    /// until the model itself arrives (<see cref="Complete"/>).
    /// </summary>
    internal static void Begin(GearIconRendering.IconRenderJob job)
    {
        var dataCount = job.datas.Length;
        // Sized to the data, one result per data, so the result count always matches the data
        // count.
        var results = new IconRenderJobResult[dataCount];
        for (var i = 0; i < dataCount; i++)
        {
            results[i] = new IconRenderJobResult { gearID = job.gearToRender };
        }

        job.results = results;
        job.asyncLoadingStarted = true;
    }

    /// <summary>Stores the loaded model and marks the load as done.</summary>
    internal static void Complete(GearIconRendering.IconRenderJob job, GameObject model)
    {
        job.loadedGearGO = model;
        // Set after the model is stored, so anything that sees done also finds the model.
        job.asyncLoadingDone = true;
    }
}
