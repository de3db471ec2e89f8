/*
 * Stand-in for the game's own classes that the plug-in reads and patches: the local player,
 * environment, HUD, messages, world generator, grass, networked objects and water. Each holds only
 * the fields and methods the plug-in calls, with plain behaviour.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    private bool _god;
    private bool _ghost;
    private float _arrival;

    public bool InGodMode() => _god;
    public bool InGhostMode() => _ghost;
    public void SetGodMode(bool godMode) => _god = godMode;
    public void SetGhostMode(bool ghostmode) => _ghost = ghostmode;

    /// <summary>Moves at once; a distant teleport counts as teleporting for two more seconds.</summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        if (distantTeleport) _arrival = Time.realtimeSinceStartup + 2f;
        return true;
    }

    public bool IsTeleporting() => Time.realtimeSinceStartup < _arrival;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public Light m_dirLight;
    public bool m_debugTimeOfDay;
    public float m_debugTime;
    public string m_debugEnv = "";

    private void Awake() => instance = this;

    public void SetForceEnvironment(string env) => m_debugEnv = env;
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public bool m_userHidden;

    private void Awake() => instance = this;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text) => Console.WriteLine($"[{type}] {text}");
}

public class Heightmap
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16,
        AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512,
    }
}

/// <summary>
/// A plain round world: rings 1500 m wide around the centre, from Meadows out to Mistlands, on
/// flat ground 40 m high, then ocean. Ashlands and the Deep North are nowhere.
/// </summary>
public class WorldGenerator
{
    public static WorldGenerator instance;

    private static readonly Heightmap.Biome[] Rings =
    {
        Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp,
        Heightmap.Biome.Plains, Heightmap.Biome.Mountain, Heightmap.Biome.Mistlands,
    };

    public Heightmap.Biome GetBiome(Vector3 point)
    {
        int ring = (int)(Math.Sqrt(point.x * point.x + point.z * point.z) / 1500.0);
        return ring < Rings.Length ? Rings[ring] : Heightmap.Biome.Ocean;
    }

    public float GetHeight(float wx, float wy) => GetBiome(new Vector3(wx, 0f, wy)) == Heightmap.Biome.Ocean ? -20f : 40f;
}

public class ClutterSystem : MonoBehaviour
{
    public class Clutter
    {
        public string m_name = "";
        public bool m_enabled = true;
        public Heightmap.Biome m_biome;
        public GameObject m_prefab;
        public int m_amount = 80;
    }

    public static ClutterSystem instance;

    public float m_distance = 40f;
    public float m_amountScale = 1f;
    public List<Clutter> m_clutter = new();

    private void Awake() => instance = this;

    /// <summary>Nothing is spawned here, so there is no grass to respawn.</summary>
    public void ResetGrass(Vector3 center, float radius) { }
}

/// <summary>The networked part of a spawned object; the engine calls its Awake on creation.</summary>
public class ZNetView : MonoBehaviour
{
    private void Awake() { }
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
}

[Flags]
public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4 }

public class Destructible : MonoBehaviour
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public int m_minToolTier;
}

public class TreeBase : MonoBehaviour { }

public class WaterVolume : MonoBehaviour
{
    public static List<WaterVolume> Instances = new();

    public MeshRenderer m_waterSurface;

    private void Awake() => Instances.Add(this);
    private void OnDestroy() => Instances.Remove(this);
}
