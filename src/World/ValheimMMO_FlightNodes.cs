using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace ValheimMMO.World;

// =================================================================
//  Valkyrie FlightNodes: the site file's shape, and a site as placed.
// =================================================================

[Serializable]
public class FnAnchor
{
    public int nth;
    public string kind = "location";
    public List<string> prefixes = new();
    public string near = "starter";
}

[Serializable]
public class FnFallback
{
    public string camp = "starter";
    public float bearing, distance = 500f;
}

[Serializable]
public class FnSiteDef
{
    public string id, name, biome;
    public FnAnchor anchor = new();
    public FnFallback fallback = new();
}

[Serializable]
public class FnFile
{
    public string salt = "";
    /// <summary>
    /// These are the values used when the site file leaves the fields out.
    /// </summary>
    public float minFromCamp = 140f, minSeparation = 350f;
    public int links = 2;
    public List<float> flatness = new() { 1f, 1.6f, 2.4f };
    public List<FnSiteDef> sites = new();
}

// One flight site: its definition and where it stands in the world.
public class FlightNode
{
    public FnSiteDef Def;
    public Heightmap.Biome Biome;
    public Vector3 Pos;
    public float Yaw;
    public int Zone;

    /// <summary>
    /// Id and Name read through Def, so Def must be set before either is used.
    /// </summary>
    public string Id => Def.id;
    public string Name => Def.name;

    /// Where a flight lands you: four metres in front of the perch, on
    /// the ground.
    public Vector3 Arrival => FlightNodes.GroundAt(
        Pos + Quaternion.Euler(0f, Yaw, 0f) * Vector3.forward * 4f, 0.5f);

    public string Source = "";
}
