// Stand-in for Kerbal Konstructs: map decals (a PQSMod_MapDecal on the body's PQS) and their map database.
using System.Collections.Generic;
using UnityEngine;

namespace KerbalKonstructs.Core
{
    public class MapDecalsMap : ScriptableObject
    {
        public string Name;
        public bool UseAsHeighMap, isHeightMap;
        public MapSO map;
    }

    public class MapDecalInstance
    {
        public string Name, Group, HeightMapName, ColorMapName;
        public CelestialBody CelestialBody;
        public double Latitude, Longitude, Radius, HeightMapDeformity;
        public float AbsolutOffset, SmoothHeight;
        public bool UseAbsolut, UseAlphaHeightSmoothing, CullBlack, RemoveScatter, isInSavegame;
        public int Order;
        internal GameObject gameObject;
        internal PQSMod_MapDecal mapDecal;

        internal MapDecalInstance() { gameObject = new GameObject("MapDecal"); mapDecal = gameObject.AddComponent<PQSMod_MapDecal>(); DecalsDatabase.allMapDecalInstances.Add(this); }

        // Puts the decal under the body's PQS at Latitude/Longitude with these settings; rebuild also rebuilds the terrain.
        public void Update(bool rebuild)
        {
            var body = CelestialBody; var pqs = body?.pqsController;
            if (body == null || mapDecal == null) return;
            gameObject.name = Name ?? "MapDecal";
            if (pqs != null) { gameObject.transform.SetParent(pqs.transform, false); mapDecal.sphere = pqs; }
            mapDecal.position = body.GetRelSurfaceNVector(Latitude, Longitude) * body.Radius;
            mapDecal.radius = Radius; mapDecal.heightMapDeformity = HeightMapDeformity; mapDecal.absolute = UseAbsolut; mapDecal.absoluteOffset = AbsolutOffset;
            mapDecal.useAlphaHeightSmoothing = UseAlphaHeightSmoothing; mapDecal.smoothHeight = SmoothHeight; mapDecal.cullBlack = CullBlack; mapDecal.removeScatter = RemoveScatter; mapDecal.order = Order;
            // ColorMapName is never applied here, so only the height map reaches the decal. Kerbal
            // Konstructs also gives the decal its colour map from the map database.
            mapDecal.heightMap = HeightMapName != null && DecalsDatabase.heightMapList.TryGetValue(HeightMapName, out var map) ? map.map : null;
            if (rebuild && pqs != null) pqs.RebuildSphere();
        }
    }

    public static class DecalsDatabase
    {
        internal static Dictionary<string, MapDecalsMap> heightMapList = new Dictionary<string, MapDecalsMap>();
        internal static List<MapDecalsMap> allHeightMaps = new List<MapDecalsMap>();
        internal static List<MapDecalInstance> allMapDecalInstances = new List<MapDecalInstance>();
        internal static void RegisterMap(MapDecalsMap map) { if (!map.isHeightMap) return; heightMapList[map.Name] = map; if (!allHeightMaps.Contains(map)) allHeightMaps.Add(map); }
        internal static void DeleteMapDecalInstance(MapDecalInstance decal) { allMapDecalInstances.Remove(decal); if (decal.mapDecal != null) decal.mapDecal.modEnabled = false; }
    }
}
