/*
 * Holds tunables read from JSON. Clamp forces each value into a range, falling back to a default
 * when a float is non-finite. Load reads the file, substitutes defaults on failure, clamps, and
 * writes the normalized values back.
 */
using System;
using System.IO;
using System.Text.Json;
using MelonLoader;

namespace SLTCore;

public sealed class SLTConfig
{
    public bool Enabled { get; set; } = true;
    public float CellSize { get; set; } = .5f;
    public float ScanRadius { get; set; } = 8f;
    public float BandHeight { get; set; } = 6f;
    public float RescanSeconds { get; set; } = 10f;
    public float MaxMapAgeSeconds { get; set; } = 30f;
    public double FrameBudgetMilliseconds { get; set; } = 1.2;
    public int PhysicsQueriesPerFrame { get; set; } = 128;
    public int ScanQueriesPerFrame { get; set; } = 48;
    public int MovementQueryReserve { get; set; } = 48;
    public int MaxColumns { get; set; } = 7000;
    public int MaxTrackedObstacles { get; set; } = 512;
    public int MaxRegisteredAgents { get; set; } = 32;
    public int MaxConcurrentPaths { get; set; } = 4;
    public int MaxQueuedPaths { get; set; } = 48;
    public int MaxSearchVisits { get; set; } = 4096;
    /// <summary>
    /// Clears bit 2, so layer 2 is excluded from collision and floor queries.
    /// </summary>
    public int CollisionMask { get; set; } = ~(1 << 2);
    public int FloorMask { get; set; } = ~(1 << 2);
    public float MinimumMappedRadius { get; set; } = .15f;
    public float MinimumMappedHeight { get; set; } = .45f;
    public float MaxMeasuredHeadroom { get; set; } = 4f;
    public int MaxNetworkBytesPerSecond { get; set; } = 24 << 10;
    public bool WriteDiagnostics { get; set; } = true;
    public bool AllowDynamicFloors { get; set; } = false;

    public void Clamp()
    {
        // Non-finite values take the fallback rather than a clamp bound, because Math.Clamp cannot
        // repair NaN.
        static float F(float v, float min, float max, float fallback)
            => float.IsFinite(v) ? Math.Clamp(v, min, max) : fallback;
        CellSize = F(CellSize, .3f, 1.2f, .5f);
        ScanRadius = F(ScanRadius, 3f, 16f, 8f);
        BandHeight = F(BandHeight, 3f, 10f, 6f);
        RescanSeconds = F(RescanSeconds, 3f, 60f, 10f);
        // The lower bound depends on the already clamped RescanSeconds, so this order matters; a
        // RescanSeconds of 60 forces the age to at least 65.
        MaxMapAgeSeconds = F(MaxMapAgeSeconds, RescanSeconds + 5f, 120f, 30f);
        FrameBudgetMilliseconds = double.IsFinite(FrameBudgetMilliseconds)
            ? Math.Clamp(FrameBudgetMilliseconds, .2, 3) : 1.2;
        PhysicsQueriesPerFrame = Math.Clamp(PhysicsQueriesPerFrame, 32, 384);
        // This chain keeps every range non-empty so that Math.Clamp never throws. At 32 queries,
        // the reserve lies in 8..16 and scans are fixed at 8, since 32 - 16 - 8 = 8.
        MovementQueryReserve = Math.Clamp(MovementQueryReserve, 8, PhysicsQueriesPerFrame / 2);
        ScanQueriesPerFrame = Math.Clamp(ScanQueriesPerFrame, 8, PhysicsQueriesPerFrame - MovementQueryReserve - 8);
        MaxColumns = Math.Clamp(MaxColumns, 500, 20000);
        MaxTrackedObstacles = Math.Clamp(MaxTrackedObstacles, 32, 2048);
        MaxRegisteredAgents = Math.Clamp(MaxRegisteredAgents, 1, 64);
        MaxConcurrentPaths = Math.Clamp(MaxConcurrentPaths, 1, 8);
        MaxQueuedPaths = Math.Clamp(MaxQueuedPaths, 1, 128);
        MaxSearchVisits = Math.Clamp(MaxSearchVisits, 128, 16000);
        MinimumMappedRadius = F(MinimumMappedRadius, .1f, .3f, .15f);
        // The height must be at least twice the clamped radius.
        MinimumMappedHeight = F(MinimumMappedHeight, MinimumMappedRadius * 2, .9f, .45f);
        MaxMeasuredHeadroom = F(MaxMeasuredHeadroom, 2f, 6f, 4f);
        MaxNetworkBytesPerSecond = Math.Clamp(MaxNetworkBytesPerSecond, 4 << 10, 64 << 10);
    }

    internal static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public static SLTConfig Load(string path, MelonLogger.Instance log)
    {
        SLTConfig c;
        // A missing file or a JSON null yields defaults, and any read or parse exception is logged
        // and also yields defaults.
        try { c = File.Exists(path) ? JsonSerializer.Deserialize<SLTConfig>(File.ReadAllText(path), Json) ?? new() : new(); }
        catch (Exception e) { log.Warning("Config could not be read; using defaults: " + e.Message); c = new(); }
        c.Clamp();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Rewriting the file persists the clamped values and any properties the file lacked.
        File.WriteAllText(path, JsonSerializer.Serialize(c, Json));
        return c;
    }
}
