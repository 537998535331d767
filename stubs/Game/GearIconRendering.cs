// Stand-in for the game: GearIconRendering's job loop (the job types are in GameData.cs). The game
// asks for a gear's icons with Render; each frame the first job is worked on: StartLoading (which Forge
// UI patches) gives it one result per framing and loads the gear's model, and once the model is in,
// every framing is shot into the job's results. Nothing is drawn: an icon is a texture of the
// framing's size named after the model it was shot from.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class GearIconRendering
{
    /// <summary>The game's icon renderer, made the first time icons are asked for.</summary>
    public static GearIconRendering? Current;

    /// <summary>Jobs waiting, the first being worked on.</summary>
    public readonly List<IconRenderJob> m_jobs = new();

    /// <summary>Jobs whose icons are shot, oldest first (the menus take their icons from here).</summary>
    public readonly List<IconRenderJob> m_done = new();

    /// <summary>The game asks for a gear's icons, one per framing; the job is worked off on the coming frames.</summary>
    public static IconRenderJob Render(Gear.GearIDRange gear, params IconRenderSettings[] datas)
    {
        if (Current == null)
        {
            var go = new GameObject("GearIconRendering");
            Current = go.AddComponent<GearIconRendering>();
            var renderer = Current;
            EngineHost.OnUpdate(() => { if (renderer != null) renderer.UpdateJobs(); });
        }
        var job = new IconRenderJob { gearToRender = gear, datas = datas };
        Current.m_jobs.Add(job);
        return job;
    }

    /// <summary>The game's frame: starts the first job's load, or shoots its icons once its model is in.</summary>
    public void UpdateJobs()
    {
        if (m_jobs.Count == 0) return;
        var job = m_jobs[0];
        if (!job.asyncLoadingStarted)
        {
            StartLoading(job);
            return;
        }
        if (!job.asyncLoadingDone) return;
        var model = job.loadedGearGO;
        for (var i = 0; i < job.datas.Length && job.results != null && i < job.results.Length; i++)
        {
            var data = job.datas[i];
            job.results[i].iconTexture = new Texture2D(data.resolutionX, data.resolutionY)
            {
                name = "GearIcon_" + (model != null ? model.name : ""),
            };
        }
        m_jobs.RemoveAt(0);
        m_done.Add(job);
    }

    /// <summary>
    /// Starts a job's load: one result per framing with the gear's id, and the gear's own model (here
    /// an empty object named after the gear's item), which the stand-in has at once.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartLoading(IconRenderJob job)
    {
        var results = new IconRenderJobResult[job.datas.Length];
        for (var i = 0; i < results.Length; i++) results[i] = new IconRenderJobResult { gearID = job.gearToRender };
        job.results = results;
        job.asyncLoadingStarted = true;
        job.loadedGearGO = new GameObject("GearModel_" + job.gearToRender?.PlayfabItemName);
        job.asyncLoadingDone = true;
    }
}
